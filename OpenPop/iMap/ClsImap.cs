/*
 * Exposes an IMAP mailbox to COM callers through ImapX: connect, log in, list folders, count and
 * read messages, save attachments, and build tables of details pulled from tax notice emails. The
 * calls must come in order, Connect then Authenticate then the rest, because every method uses the
 * client that Connect creates. GetMessages stores the collection that GetMessageHeaders and
 * GetMessageBody index into. The two GetMessagesArr methods walk a folder from the highest index
 * down, filter by date, sender and subject, cut year, name and PAN text out of each body, save the
 * first attachment, and return one row per match.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ImapX;



namespace OpenPop.iMap
{
    /// <summary>
    /// AutoDual gives COM clients a dual interface, so script callers can use late binding and
    /// typed callers can bind early; Message values returned to them come back later as object
    /// parameters and are cast.
    /// </summary>
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]  
    public class ClsImap  
    {    
        /// <summary>
        /// Replaced by every Connect call; all other members fail until Connect has run.
        /// </summary>
        ImapClient _imapClient;
        Message _message;
        /// <summary>
        /// Set by GetMessages and read by GetMessageHeaders and GetMessageBody, so those two index
        /// whichever folder was fetched last.
        /// </summary>
        MessageCollection _messageCollection;
        [ComVisible(true)]
        public bool Connect(string hostname, int port, bool useSsl)
        {
            
            _imapClient = new ImapClient(hostname, port, useSsl);
            // Returns the library's connection result rather than throwing, so callers should
            // check it before calling Authenticate.
            return _imapClient.Connection();
            
        }
        [ComVisible(true)]
        public bool Authenticate(string username, string password)
        {
            // Resets the shared message state at login, so a collection from an earlier session is
            // not indexed by mistake.
            _message = new Message();
            _messageCollection = new MessageCollection();
            return _imapClient.LogIn(username, password);
        }
        [ComVisible(true)]
        public string[] GetFolderss(string subFolderName)
        {
            try
            {
                int telem = 0; string[] folders; 
                // A null name lists the top-level folders; any other name lists that folder's
                // direct subfolders. Both paths copy names into an array sized from the
                // collection's Count.
                if (subFolderName == null)
                {
                    FolderCollection fc = _imapClient.Folders;
                    folders = new string[fc.Count];
                    foreach (ImapX.Folder f in fc)
                    {
                        folders[telem] = f.Name;
                        telem++;
                    }
                    return folders;                    
                }
                else
                {
                    FolderCollection fc = _imapClient.Folders[subFolderName].SubFolder;
                    folders = new string[fc.Count];
                    foreach (ImapX.Folder f in fc)
                    {                        
                            folders[telem] = f.Name;
                            telem++;                    
                    }
                    return folders;
                }                
            }
            catch (Exception ex)
            {
                // Any failure, such as an unknown folder name or a lost connection, returns null
                // instead of an array.
                return null;

            }
        }
        [ComVisible(true)]
        public string[] GetFolderss()
        {
            // Parameterless overload so COM callers can list root folders without passing null.
            return GetFolderss(null);
        }
        [ComVisible(true)]
        public int GetMessageCount(string folderName)
        {
            try
            {
                // The path is split on '/' and each pass overwrites cnt, so the deepest level
                // reached wins; for example, "INBOX/Tax/2016" returns the message count of the
                // 2016 subfolder, and only three levels are looked up.
                string[] folders; int cnt = 0; folders = folderName.Split('/');
                for (int i = 0; i < folders.Length; i++)
                {
                    if (i == 0)
                    {
                        cnt = _imapClient.Folders[folders[0]].Messages.Count;
                    }
                    else if (i == 1)
                    {
                        cnt = _imapClient.Folders[folders[0]].SubFolder[folders[1]].Messages.Count;
                    }
                    else if (i == 2)
                    {
                        cnt = _imapClient.Folders[folders[0]].SubFolder[folders[1]].SubFolder[folders[2]].Messages.Count;
                    }
                }

                return cnt;
            }
            catch (ImapException iex)
            {
                // Only ImapException is turned into 0; other exceptions reach the caller.
                return 0;
            }

        }       
        [ComVisible(true)]
        public MessageCollection GetMessages(string folderName)
        {
            // Takes a single folder name with no '/' splitting, unlike GetMessageCount.
            _messageCollection = _imapClient.Folders[folderName].Messages;
            return _messageCollection;
        }
        [ComVisible(true)]
        public Message GetMessageHeaders(int messageNumber)
        {
            // Loads only the headers, which is enough for subject, sender and date.
            _message = _messageCollection[messageNumber];
            _message.ProcessHeader();
            return _message;
        }        
        [ComVisible(true)]
        public Message GetMessageBody(int messageNumber)
        {
            try
            {
                _message = _messageCollection[messageNumber];
                // Process loads the full message, including body and attachments, which the
                // extraction helpers and DownloadFile need.
                _message.Process();
            return _message;
            }
            catch (ImapException ex)
            {
                return null;
            }
        }
        [ComVisible(true)]
        public string GetSelectedString_WithinRowMessage(object m, string FirstString, string SecondString)
        {
            try
            {
                Message msg = (Message)m;
                string body = msg.TextBody.TextData;
                // Returns the text between the end of FirstString and the start of SecondString.
                // For example, with body "PAN =ABC end", First "PAN =" and Second " end", the
                // start is 0+5=5 and the length is 8-0-5=3, giving "ABC". Exceptions, such as an
                // out-of-range substring, give null.
                return body.Substring(body.IndexOf(FirstString) + FirstString.Length, body.IndexOf(SecondString) - body.IndexOf(FirstString) - FirstString.Length);
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        public string GetSelectedString_WithinRowMessage(Message m, string FirstString, int FirstExtSpace, int Length)
        {
            try
            {
                string body = m.TextBody.TextData;
                // Skips FirstExtSpace characters past the marker and takes Length characters; for
                // example, "Assessment Year 2015-16" with marker "Assessment Year", skip 1 and
                // length 7 gives "2015-16". Null is returned if the substring fails.
                return body.Substring(body.IndexOf(FirstString) + FirstString.Length + FirstExtSpace, Length);
            }
            catch (Exception ex)
            {
                return null;
            }
        }        
        [ComVisible(true)]
        public void Disconnect()
        {
            _imapClient.Disconnect();

        }
        private static bool IsWithinFolder(string folderPath, string filePath)
        {
            // The trailing backslash stops a sibling such as "C:\Out2" from counting as inside
            // "C:\Out". GetFullPath resolves ".." first, so "C:\Out\..\x.pdf" becomes "C:\x.pdf"
            // and returns false.
            string root = Path.GetFullPath(folderPath + "\\");
            return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        [ComVisible(true)]
        public bool DownloadFile(object msg, string FilePath, string FileName)
       
        {
            string fname= null;
            Message m = (Message)msg;
            // Only the first attachment is handled, because each branch of the loop body returns.
            List<ImapX.Attachment> attach = m.Attachments; 
            foreach (ImapX.Attachment atch in attach)
            {
                if (atch != null)
                {
                    // The name built from FileName and the attachment's own name must resolve
                    // inside FilePath; otherwise nothing is written and false is returned.
                    if (!IsWithinFolder(FilePath, FilePath + "\\" + FileName + "_" + atch.FileName))
                    {
                        return false;
                    }
                    FileInfo f = new FileInfo(FilePath + "\\" + FileName + "_" + atch.FileName);
                    fname = FilePath + "\\" + FileName + "_";
                    // Any existing file at the target path is removed before saving.
                    if (f.Exists == true)
                    {
                        f.Delete();
                    }
                    try
                    {
                        // Saves using the path prefix ending in FileName and "_", and reports true
                        // on success or false if the save throws.
                        atch.SaveFile(fname);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            // Reached only when the message has no attachments.
            return false;
        }
        [ComVisible(true)]
        public string[,] GetMessagesArr(string folderName, string SenderID, string Subject, DateTime fromdate, DateTime toDate, string downloadPath)
        {

            string subject_temp = Subject;
            string subject_temp2 = @"?Non-Receipt? of IT";
            // Fixed 1000-row table; the columns are the running match number, date (dd/MM/yyyy),
            // assessment year, assessee, PAN, subject and attachment name. Rows that are never
            // filled stay null.
            string[,] MsgParam = new string[1000, 7]; int allcounter = 0;
            ImapX.Message msg; string assessmentYear = null;
            int row = 0; string pan = null, attachmentName = null, assessee = null, mailSubject = null;
            int msgCount = GetMessageCount(folderName);
            MessageCollection col = GetMessages(folderName);

            // Scans from the highest index down, so newer messages are expected first; see the
            // early return below.
            for (int i = msgCount - 1; i >= 0; i--)
            {
                try
                {
                    msg = col[i];
                    msg.ProcessHeader();
                    // The Date header is cut one character past its last colon, which drops any
                    // trailing zone text before the conversion.
                    DateTime cDate = Convert.ToDateTime(msg.Headers["Date"].Substring(0, msg.Headers["Date"].LastIndexOf(':') + 3 - 1));
                    List<ImapX.MailAddress> sender = msg.From;
                    mailSubject = msg.Subject.ToLower();
                    // For the non-receipt subject, the pattern used is chosen per message: the
                    // question-mark form if the subject contains it, otherwise the spaced form.
                    // This choice also decides the PAN offset further down.
                    if (Subject.ToLower() == "Non - Receipt of IT".ToLower())
                    {
                        if (mailSubject.Contains(subject_temp2.ToLower()))
                        {
                            subject_temp = "?Non-Receipt? of IT";
                        }
                        else
                        {
                            subject_temp = "Non - Receipt of IT";
                        }
                    }
                    // Uses full timestamps, with fromdate included and toDate excluded.
                    if (cDate >= fromdate && cDate < toDate)
                    {

                        // Sender matching uses only the first From address and ignores case.
                        if (mailSubject.Contains(subject_temp.ToLower()) && sender[0].Address.ToLower() == SenderID.ToLower())
                        {
                            msg.Process();
                            allcounter++;
                            if (Subject.ToLower() == "Non - Receipt of IT".ToLower() || Subject.ToLower() == "?Non-Receipt? of IT".ToLower())
                            {
                                assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment Year", 1, 7);
                                if (subject_temp.ToLower() == "Non - Receipt of IT".ToLower())
                                {
                                    // The text between the PAN marker and "with respect" carries
                                    // leading characters; three are skipped for the spaced subject
                                    // form and two for the question-mark form, then ten are kept.
                                    pan = GetSelectedString_WithinRowMessage(msg, "you for PAN =", "with respect").Substring(3, 10);
                                }
                                else
                                {
                                    pan = GetSelectedString_WithinRowMessage(msg, "you for PAN =", "with respect").Substring(2, 10);
                                }
                                assessee = "Assess of " + pan;
                            }
                            else if (Subject.ToLower() == "Intimation U/S 143(1) for PAN".ToLower())
                            {
                                assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment Year =", 2, 7);
                                assessee = GetSelectedString_WithinRowMessage(msg, "Dear ", 0, 50);
                                if (assessee.IndexOf("Please find") > 0)
                                {
                                    // IndexOf must be above 0, so the marker has to follow some
                                    // name text. One extra character before the marker is cut off
                                    // as well.
                                    assessee = assessee.Substring(0, assessee.IndexOf("Please find") - 1);
                                }
                                pan = GetSelectedString_WithinRowMessage(msg, "for PAN ", 0, 10);

                            }
                            else if (Subject.ToLower() == "Income Tax Return for PAN".ToLower())
                            {
                                assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment =", 7, 7);
                                assessee = GetSelectedString_WithinRowMessage(msg, "Mr / Ms / Messrs", "Please find");
                                pan = GetSelectedString_WithinRowMessage(msg, "for PAN ", 0, 10);
                            }
                            // A year of up to seven characters is widened, for example "2015-16"
                            // becomes "2015-2016"; a null year throws here and the message is
                            // skipped.
                            if (assessmentYear.Length <= 7)
                            { assessmentYear = assessmentYear.Replace("-", "-20"); }
                            // Requires at least one attachment; otherwise the exception skips the
                            // message before its row is written.
                            attachmentName = msg.Attachments[0].FileName;
                            MsgParam[row, 0] = allcounter.ToString();
                            MsgParam[row, 1] = cDate.ToString("dd/MM/yyyy");
                            MsgParam[row, 2] = assessmentYear;
                            MsgParam[row, 3] = assessee;
                            MsgParam[row, 4] = pan;
                            MsgParam[row, 5] = msg.Subject;
                            MsgParam[row, 6] = attachmentName;
                            // Saves the attachment under a name built from the PAN and year; the
                            // returned success flag is ignored.
                            DownloadFile(msg, downloadPath, pan + "_" + assessmentYear);
                            row++;
                        }
                    }
                    else if (cDate < fromdate)
                    {
                        // Once a message is older than fromdate, the scan stops, on the assumption
                        // that all lower indexes are older as well.
                        return MsgParam;
                    }
                }
                catch (Exception ex) { }
            }
            return MsgParam;
        }

        [ComVisible(true)]
        public string[,] GetMessagesArr_New(string folderName, string SenderID, string Subject, DateTime fromdate, DateTime toDate, string downloadPath, bool vmsgTop, int msgTopCount)
        {
            string subject_temp = Subject;

            // Matches the subject variants "Non - Receipt of IT", "Non-Receipt of IT" and
            // "?Non-Receipt? of IT", since the spaces and the surrounding characters are optional.
            string subject_temp2 = @".?Non\s?-\s?Receipt.? of IT";

            string[,] MsgParam = new string[1000, 7]; int allcounter = 0;
            ImapX.Message msg; string assessmentYear = null;
            int row = 0; string pan = null, attachmentName = null, assessee = null, mailSubject = null;
            int limit;
            int msgCountStart = 0, msgCount = GetMessageCount(folderName);

            MessageCollection col = GetMessages(folderName);
            // With vmsgTop set, only the last msgTopCount indexes are scanned; for example, 50
            // messages with top 10 gives start 40, so indexes 49 down to 40 are read. A top count
            // of 0, or one larger than the message count, scans everything.
            if (vmsgTop == true & msgTopCount == 0)
            {
                msgCountStart = 0;

            }
            else if (vmsgTop == true & msgTopCount <= msgCount)
            {
                msgCountStart = msgCount - msgTopCount;
            }
            else if (vmsgTop == true & msgTopCount > msgCount)
            {
                msgCountStart = 0;
            }
            limit = msgCount - 1;
            if (Subject.ToLower() == "Non - Receipt of IT".ToLower())
            {
                subject_temp = subject_temp2;
            }
            else if (Subject.ToLower() == "Intimation U/S 143(1) for PAN".ToLower())
            {
                // Brackets make '/', '(' and ')' match literally in the regex.
                subject_temp = "Intimation U[/]S 143[(]1[)] for PAN";
            }
            else if (Subject.ToLower() == "Income Tax Return for PAN".ToLower())
            {
                subject_temp = "Income Tax Return for PAN";
            }
            else
            {
                // Any other subject is escaped so it is matched as plain text.
                subject_temp = Regex.Escape(Subject.ToLower());
            }


            // IgnoreCase plus the lowercased mail subject makes the match case-insensitive.
            Regex regexmailSubject = new Regex(subject_temp, RegexOptions.IgnoreCase);


            for (int i = limit; i >= msgCountStart; i--)
            {
                try
                {
                    msg = col[i];
                    msg.ProcessHeader();

                    DateTime cDate = Convert.ToDateTime(msg.Headers["Date"].Substring(0, msg.Headers["Date"].LastIndexOf(':') + 3 - 1));

                    List<ImapX.MailAddress> sender = msg.From;
                    mailSubject = msg.Subject.ToLower();
                    if (vmsgTop == false)
                    {
                        // The date filter applies only when vmsgTop is false. It compares calendar
                        // dates, so both fromdate and toDate are included; newer messages are
                        // skipped, and the first older one ends the scan.
                        if ((cDate.Date.CompareTo(fromdate.Date) < 0 || cDate.Date.CompareTo(toDate.Date) > 0))
                        {
                            if (cDate < fromdate)
                            {
                                return MsgParam;
                            }
                            continue;
                        }
                    }
                    // Matching uses the regex rather than Contains, so all non-receipt variants
                    // pass the same test.
                    if (regexmailSubject.IsMatch(mailSubject) && sender[0].Address.ToLower() == SenderID.ToLower())
                    {
                        msg.Process();

                        allcounter++;
                        Regex regexsubject_temp2 = new Regex(subject_temp2, RegexOptions.IgnoreCase);
                        if (regexsubject_temp2.IsMatch(mailSubject))
                        {
                            // New - For Non - Receipt of ITR V of FY-2015-16              
                            if (mailSubject.Contains("Non-Receipt of ITR V".ToLower()) && SenderID.ToLower() == "itr_status@cpc.gov.in")
                            {
                                // In this notice layout the PAN comes from the first attachment's
                                // name: the ten characters after its first '-', so
                                // "file-0123456789.pdf" gives "0123456789".
                                assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment", 9, 4);
                                pan = msg.Attachments[0].FileName.Substring(msg.Attachments[0].FileName.IndexOf("-") + 1, 10);
                                assessee = GetSelectedString_WithinRowMessage(msg, "Mr / Ms / Messrs", "Please find");
                            }
                            else if (mailSubject.Contains("Non - Receipt of IT".ToLower()) || mailSubject.Contains("?Non-Receipt? of IT".ToLower()))
                            {
                                // Old - For Non - Receipt(?) of IT
                                assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment Year", 1, 7);
                                if (mailSubject.Contains("Non - Receipt of IT".ToLower()))
                                {
                                    pan = GetSelectedString_WithinRowMessage(msg, "you for PAN =", "with respect").Substring(3, 10);
                                }
                                else
                                {
                                    pan = GetSelectedString_WithinRowMessage(msg, "you for PAN =", "with respect").Substring(2, 10);
                                }
                                assessee = "Assess of " + pan;

                            }
                            else
                            {
                                assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment Year", 1, 7);
                                pan = msg.Attachments[0].FileName.Substring(msg.Attachments[0].FileName.IndexOf("-") + 1, 10);
                                // Get Selected String within Messages Body
                                assessee = GetSelectedString_WithinRowMessage(msg, "Mr / Ms / Messrs", "Please find");

                                // If the name markers are missing, the PAN is re-read from the
                                // body, trimmed, and used as a placeholder assessee name.
                                if (assessee == null)
                                {

                                    pan = GetSelectedString_WithinRowMessage(msg, "you for PAN =", "with respect").Trim();

                                    assessee = "Assess of " + pan;
                                }

                            }

                        }
                        else if (Subject.Contains("Intimation U/S 143(1) for PAN") && mailSubject.Contains("Intimation U/S 143(1) for PAN".ToLower()))
                        {
                            assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment Year =", 2, 7);
                            assessee = GetSelectedString_WithinRowMessage(msg, "Dear ", 0, 50);
                            if (assessee.IndexOf("Please find") > 0)
                            {
                                assessee = assessee.Substring(0, assessee.IndexOf("Please find") - 1);
                            }
                            pan = GetSelectedString_WithinRowMessage(msg, "for PAN ", 0, 10);
                        }
                        else if (Subject.Contains("Income Tax Return for PAN") && mailSubject.Contains("Income Tax Return for PAN".ToLower()))
                        {
                            assessmentYear = GetSelectedString_WithinRowMessage(msg, "Assessment =", 7, 7);
                            assessee = GetSelectedString_WithinRowMessage(msg, "Mr / Ms / Messrs", "Please find");
                            pan = GetSelectedString_WithinRowMessage(msg, "for PAN ", 0, 10);
                        }
                        // Same year widening as in GetMessagesArr, for example "2015-16" becomes
                        // "2015-2016".
                        if (assessmentYear.Length <= 7)
                        { assessmentYear = assessmentYear.Replace("-", "-20"); }

                        attachmentName = msg.Attachments[0].FileName;
                        MsgParam[row, 0] = allcounter.ToString();
                        MsgParam[row, 1] = cDate.ToString("dd/MM/yyyy");
                        MsgParam[row, 2] = assessmentYear;
                        // Column 3 is written only for a non-null assessee, with line breaks and
                        // commas removed.
                        if (assessee != null)
                        {
                            MsgParam[row, 3] = assessee.Replace("\n", "").Replace("\r", "").Replace(",", "");
                        }
                        else
                        {
                            assessee = "";
                        }
                        MsgParam[row, 4] = pan;
                        MsgParam[row, 5] = msg.Subject;
                        MsgParam[row, 6] = attachmentName;
                        DownloadFile(msg, downloadPath, pan + "_" + assessmentYear);
                        // The year is cleared so a later match whose branch sets no year stores
                        // empty text instead of this one; pan and assessee are not cleared.
                        assessmentYear = "";
                        row++;

                    }
                }
                catch (Exception ex) { }
            }
            // Reached when the scan passes its lower index or a failure skips the remaining
            // messages; unused rows are null.
            return MsgParam;
        }
    }
}
