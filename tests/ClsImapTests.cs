/*
 * Runs ClsImap against a throwaway Dovecot mailbox that MailboxFixture fills once through MailKit
 * before any test of the class runs. Each test gets its own ClsImap, connected and logged in by
 * the constructor, and its own temporary download folder; Dispose releases both. Tests that read
 * messages by zero-based index first call GetMessages on the folder they read. The tests check
 * folder listing, message counts, header and body reads, cutting text between markers, saving
 * attachments, and the two GetMessagesArr variants that turn matching Income Tax mails into rows
 * of a string table.
 */
using System;
using System.IO;
using System.Text;
using MailKit;
using MimeKit;
using OpenPop.iMap;
using Xunit;

namespace Security.Tests
{
    // The test mailbox: INBOX, IT with the Income Tax mails (oldest first), and a/b/c, appended over IMAP.
    public sealed class MailboxFixture : IDisposable
    {
        /// <summary>
        /// Sender of every Income Tax mail the harvesting rules should find; one IT mail has a
        /// different sender, so the sender filter gets exercised.
        /// </summary>
        public const String Cpc = "intimation@cpc.example.in";
        /// <summary>
        /// Started during field initialisation, before the constructor appends anything; Dispose
        /// stops it once xUnit is done with the class.
        /// </summary>
        public readonly DovecotServer Server = new DovecotServer();

        public MailboxFixture()
        {
            using (MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient())
            {
                client.Connect("127.0.0.1", Server.Port, MailKit.Security.SecureSocketOptions.None);
                client.Authenticate("user", "password");
                // The folders are created under the first personal namespace, so they sit beside
                // INBOX at the top level, as FoldersAndSubFoldersAreListed expects.
                IMailFolder root = client.GetFolder(client.PersonalNamespaces[0]);
                IMailFolder it = root.Create("IT", true);
                // The second argument of Create says whether the folder holds messages. a holds
                // only subfolders, and only c receives mail. So the counts of 0 for a/b and 2 for
                // a/b/c show that subfolders are not summed.
                IMailFolder c = root.Create("a", false).Create("b", true).Create("c", true);
                Append(client.Inbox, "2026-04-01", "friend@example.com", "Hello", "Hi there", "note.pdf");
                // IT gets seven mails, oldest first. This one lies before every test window, index
                // 2 fails the sender check, and the last two fall after the window. That leaves
                // exactly one row per harvesting rule.
                Append(it, "2026-03-20", Cpc, "Intimation U/S 143(1) for PAN ZZZZZ0000Z", "Dear Old Mail, Please find the intimation for PAN ZZZZZ0000Z. Assessment Year =  2024-25", "old.pdf");
                Append(it, "2026-04-02", Cpc, "Intimation U/S 143(1) for PAN ABCDE1234F", "Dear Asha Rao, Please find attached the intimation for PAN ABCDE1234F. Assessment Year =  2025-26", "ABCDE1234F_2025-26.pdf");
                Append(it, "2026-04-05", "someone@example.com", "Intimation U/S 143(1) for PAN QWERT1111Q", "Dear Someone, Please find attached the intimation for PAN QWERT1111Q. Assessment Year =  2025-26", "other.pdf");
                Append(it, "2026-04-08", Cpc, "Income Tax Return for PAN PQRSX5678K", "Dear Mr / Ms / Messrs Ravi Kumar, Please find attached the ITR-V for PAN PQRSX5678K. Assessment = Year: 2025-26", "itrv.pdf");
                // The text between the markers, and the characters after Assessment Year, are what
                // the text-cutting test extracts from this mail.
                Append(it, "2026-04-10", Cpc, "Non - Receipt of ITR-V for PAN KLMNO4321P", "Dear Taxpayer, this is to inform you for PAN = : KLMNO4321P with respect to Assessment Year 2024-25 that the ITR-V is not received.", "reminder.pdf");
                Append(it, "2026-04-15", Cpc, "Intimation U/S 143(1) for PAN FGHIJ6789L", "Dear Meera Iyer, Please find attached the intimation for PAN FGHIJ6789L. Assessment Year =  2025-26", "FGHIJ6789L.pdf");
                Append(it, "2026-04-20", Cpc, "Intimation U/S 143(1) for PAN UVWXY2468Z", "Dear Ravi Kumar, Please find attached the intimation for PAN UVWXY2468Z. Assessment Year =  2025-26", "UVWXY2468Z.pdf");
                Append(c, "2026-04-03", "friend@example.com", "One", "1", "one.pdf");
                Append(c, "2026-04-04", "friend@example.com", "Two", "2", "two.pdf");
                // Disconnect(true) logs out before closing; each ClsImap instance opens its own
                // connection later.
                client.Disconnect(true);
            }
        }

        /// <summary>
        /// Builds a text message with one PDF attachment and appends it to the folder. The date is
        /// a day string, completed with a fixed time and a +05:30 offset.
        /// </summary>
        private static void Append(IMailFolder folder, String date, String from, String subject, String text, String attachment)
        {
            BodyBuilder body = new BodyBuilder { TextBody = text };
            // The content is "%PDF-1.4 " followed by the file name, so a saved file can be matched
            // to its message by reading it back.
            body.Attachments.Add(attachment, Encoding.ASCII.GetBytes("%PDF-1.4 " + attachment), new ContentType("application", "pdf"));
            // Every message gets the same time of day and offset, which is why the asserted Date
            // header starts with that local time.
            MimeMessage message = new MimeMessage { Subject = subject, Date = DateTimeOffset.Parse(date + "T10:15:30+05:30"), Body = body.ToMessageBody() };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse("user@example.in"));
            folder.Append(message);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit makes one MailboxFixture for the whole class but a new ClsImapTests for every test, so
    /// each test gets a fresh connection and download folder.
    /// </summary>
    public class ClsImapTests : IClassFixture<MailboxFixture>, IDisposable
    {
        private readonly MailboxFixture mailbox;
        private readonly ClsImap imap = new ClsImap();
        /// <summary>
        /// The GUID keeps each test's folder apart; Dispose deletes it recursively, together with
        /// every saved file.
        /// </summary>
        private readonly String download = Path.Combine(Path.GetTempPath(), "imap-" + Guid.NewGuid().ToString("N"));

        public ClsImapTests(MailboxFixture mailbox)
        {
            this.mailbox = mailbox;
            Directory.CreateDirectory(download);
            // A failed connect or login fails the test here, before its body runs.
            Assert.True(imap.Connect("127.0.0.1", mailbox.Server.Port, false));
            Assert.True(imap.Authenticate("user", "password"));
        }

        public void Dispose()
        {
            imap.Disconnect();
            Directory.Delete(download, true);
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            // A separate client keeps the refused login away from the shared, logged-in imap.
            ClsImap other = new ClsImap();
            Assert.True(other.Connect("127.0.0.1", mailbox.Server.Port, false));
            Assert.False(other.Authenticate("user", "wrong"));
            other.Disconnect();
        }

        [Fact]
        public void FoldersAndSubFoldersAreListed()
        {
            // Listing order is not fixed, so the names are sorted ordinally. Uppercase sorts
            // before lowercase, giving INBOX, IT, a.
            Assert.Equal(new[] { "INBOX", "IT", "a" }, Sorted(imap.GetFolderss()));
            // Only direct children are listed: a yields b but not c. An unknown folder gives null,
            // not an empty array.
            Assert.Equal(new[] { "b" }, imap.GetFolderss("a"));
            Assert.Null(imap.GetFolderss("missing"));
        }

        [Fact]
        public void MessagesAreCountedDownThreeLevels()
        {
            // Paths use / between levels. a/b holds no mail of its own, so its 0 shows that c's
            // mails are not counted into it. A missing folder counts as 0.
            Assert.Equal(2, imap.GetMessageCount("a/b/c"));
            Assert.Equal(0, imap.GetMessageCount("a/b"));
            Assert.Equal(7, imap.GetMessageCount("IT"));
            Assert.Equal(0, imap.GetMessageCount("missing"));
        }

        [Fact]
        public void HeadersThenBodyOfAMessageAreRead()
        {
            Assert.Equal(7, imap.GetMessages("IT").Count);
            // Index 1 is the second mail appended to IT, so indexes count from zero in append
            // order.
            ImapX.Message headers = imap.GetMessageHeaders(1);
            Assert.Equal("Intimation U/S 143(1) for PAN ABCDE1234F", headers.Subject);
            Assert.Equal(MailboxFixture.Cpc, headers.From[0].Address);
            Assert.StartsWith("Thu, 02 Apr 2026 10:15:30", headers.Headers["Date"]);

            // The body read of the same index adds the plain text and the attachments.
            ImapX.Message body = imap.GetMessageBody(1);
            Assert.StartsWith("Dear Asha Rao, Please find", body.TextBody.TextData);
            Assert.Equal("ABCDE1234F_2025-26.pdf", body.Attachments[0].FileName);
        }

        [Fact]
        public void TextIsCutBetweenMarkersOrByOffsetAndLength()
        {
            imap.GetMessages("IT");
            // Index 4 is the fifth mail in IT, the non-receipt reminder.
            ImapX.Message message = imap.GetMessageBody(4);
            // The markers are left out, but the spaces around the PAN are kept. The cast picks the
            // object overload.
            Assert.Equal(" : KLMNO4321P ", imap.GetSelectedString_WithinRowMessage((object)message, "you for PAN =", "with respect"));
            // Offset 1 skips the space after Assessment Year, and length 7 takes the
            // seven-character year pair.
            Assert.Equal("2024-25", imap.GetSelectedString_WithinRowMessage(message, "Assessment Year", 1, 7));
            // A missing end marker, or a length running past the end of the text, gives null
            // rather than a shorter string.
            Assert.Null(imap.GetSelectedString_WithinRowMessage((object)message, "you for PAN =", "not there"));
            Assert.Null(imap.GetSelectedString_WithinRowMessage(message, "Assessment Year", 1, 500));
        }

        [Fact]
        public void AnAttachmentIsSavedUnderItsName()
        {
            imap.GetMessages("INBOX");
            Assert.True(imap.DownloadFile(imap.GetMessageBody(0), download, "mail"));
            // The file is saved under the prefix, an underscore and the attachment name, holding
            // the bytes the fixture wrote.
            Assert.Equal("%PDF-1.4 note.pdf", File.ReadAllText(Path.Combine(download, "mail_note.pdf")));
            // A prefix containing a ..\ step is expected to make DownloadFile return false.
            Assert.False(imap.DownloadFile(imap.GetMessageBody(0), download, "..\\outside"));
        }

        [Theory]
        [InlineData("Intimation U/S 143(1) for PAN", "02/04/2026", "2025-2026", "Asha Rao,", "ABCDE1234F", "ABCDE1234F_2025-26.pdf")]
        [InlineData("Income Tax Return for PAN", "08/04/2026", "2025-2026", " Ravi Kumar, ", "PQRSX5678K", "itrv.pdf")]
        [InlineData("Non - Receipt of IT", "10/04/2026", "2024-2025", "Assess of KLMNO4321P", "KLMNO4321P", "reminder.pdf")]
        public void IncomeTaxMailsOfTheWindowAreHarvested(String rule, String date, String year, String letter, String pan, String attachment)
        {
            // Each rule gets the same window. The date column comes back as dd/MM/yyyy, and a
            // short year pair such as 2025-26 widens to 2025-2026. Under these rules the name in
            // the letter column keeps its trailing comma.
            AssertOneRow(imap.GetMessagesArr("IT", MailboxFixture.Cpc, rule, new DateTime(2026, 4, 1), new DateTime(2026, 4, 12), download), date, year, letter, pan, attachment);
        }

        [Theory]
        [InlineData("Intimation U/S 143(1) for PAN", "02/04/2026", "2025-2026", "Asha Rao", "ABCDE1234F", "ABCDE1234F_2025-26.pdf")]
        [InlineData("Income Tax Return for PAN", "08/04/2026", "2025-2026", " Ravi Kumar ", "PQRSX5678K", "itrv.pdf")]
        [InlineData("Non - Receipt of IT", "10/04/2026", "2024-2025", "Assess of KLMNO4321P", "KLMNO4321P", "reminder.pdf")]
        [InlineData("Non - Receipt of ITR-V", "10/04/2026", "2024-2025", "Assess of KLMNO4321P", "KLMNO4321P", "reminder.pdf")]
        public void IncomeTaxMailsOfTheWindowAreHarvestedByTheNewRules(String rule, String date, String year, String letter, String pan, String attachment)
        {
            // The new rules give the same rows, except that the name loses its comma; the short
            // and the full non-receipt subject both find the reminder. With the flag off and a
            // count of 0, the date window decides which mails are read.
            AssertOneRow(imap.GetMessagesArr_New("IT", MailboxFixture.Cpc, rule, new DateTime(2026, 4, 1), new DateTime(2026, 4, 12), download, false, 0), date, year, letter, pan, attachment);
        }

        [Fact]
        public void OnlyTheNewestMailsAreReadWhenAsked()
        {
            // With the flag on and a count of 1, the dates are MinValue. The result is expected to
            // be only the newest intimation from the sender, the last mail in IT.
            String[,] rows = imap.GetMessagesArr_New("IT", MailboxFixture.Cpc, "Intimation U/S 143(1) for PAN", DateTime.MinValue, DateTime.MinValue, download, true, 1);

            Assert.Equal("UVWXY2468Z", rows[0, 4]);
            Assert.Null(rows[1, 0]);
        }

        /// <summary>
        /// Checks for exactly one filled row: first column 1, then date, year, letter and PAN, a
        /// column ending in the PAN, and the attachment name. The attachment must be saved as
        /// PAN_year_attachment, and an empty row 1 ends the data.
        /// </summary>
        private void AssertOneRow(String[,] rows, String date, String year, String letter, String pan, String attachment)
        {
            Assert.Equal(new[] { "1", date, year, letter, pan }, new[] { rows[0, 0], rows[0, 1], rows[0, 2], rows[0, 3], rows[0, 4] });
            Assert.EndsWith(pan, rows[0, 5]);
            Assert.Equal(attachment, rows[0, 6]);
            Assert.True(File.Exists(Path.Combine(download, pan + "_" + year + "_" + attachment)));
            Assert.Null(rows[1, 0]);
        }

        private static String[] Sorted(String[] names)
        {
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
    }
}
