/*
 * Signs PDF files with a digital certificate through iTextSharp, removes the open password from a
 * PDF by copying its pages into a new file, and sends e-mail through SMTP, all exposed to COM
 * clients. A caller first fills the public fields: the source and target paths, the passwords, the
 * page and layout settings in PInfo, MetaData, and either TokenCertificate or PFXCertificate. It
 * then calls SignTokenStart() or SignPFXStart(). Each of these opens the source, asking for a
 * password in a dialog when needed, and may first write an encrypted copy. It then calls its page
 * overload once for each chosen page, and every call writes the next file in a shared temporary
 * "PDFStamp" folder that the next call reads. The last of these files is copied to SaveAs. Both
 * drivers delete that folder when they start, and they delete it again at the end of multi-page
 * runs or when SavePassword is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Net.Mail;

namespace PDFStamp
{
    /// <summary>
    /// COM clients reach this class through the fixed GUID and a dual interface built from its
    /// public members. No constructor sets the certificate, metadata or parameter fields, so they
    /// must be assigned before any signing call that uses them.
    /// </summary>
    [ComVisible(true)]
    [Guid("30968de7-eae6-498e-ac77-327fec2d7d16")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ClassPDFSigner
    {
        /// <summary>
        /// Used only by the PFX signing path, which needs PrivateKey and Chain for SetCrypto and
        /// GetFieldValue for the subject and serial lines of the visible stamp.
        /// </summary>
        [ComVisible(true)]
        public PDFStamp.PFXCertificate.Certificate PFXCertificate;

        /// <summary>
        /// Used only by the token signing path. Chain goes into SetCrypto, SignMsg with Card
        /// produces the raw signature over the SHA-1 hash, and GetFieldValue supplies the text of
        /// the stamp.
        /// </summary>
        [ComVisible(true)]
        public PDFStamp.TokenCertificate.Certificate TokenCertificate;

        /// <summary>
        /// The token page overload always writes GetMetaData and GetStreamedMetaData into the
        /// output. The PFX overload does this only when at least one of the six metadata properties
        /// is non-empty.
        /// </summary>
        [ComVisible(true)]
        public PDFStamp.MetaData.ClassMetaData MetaData;

        /// <summary>
        /// Holds the page selection (sigOnPage, sigOnPageCustomizeNo), the signature rectangle, and
        /// the visibility flags. It also holds the reason, contact and location text, and the
        /// per-line font strings, each in the form "name|size".
        /// </summary>
        [ComVisible(true)]
        public PDFStamp.Parameters.ClassParameters PInfo;

        /// <summary>
        /// The source path read by both no-argument Start methods. When SavePassword is set, those
        /// methods overwrite this field with the path of the temporary encrypted copy, so after
        /// such a call it no longer names the caller's file.
        /// </summary>
        public String OpenAs = null;

        /// <summary>
        /// Final output path. Single-page runs write it directly. Multi-page runs fill it by
        /// copying the last temporary file, overwriting any existing file.
        /// </summary>
        public String SaveAs = null;

        /// <summary>
        /// User password for opening the source. Null or empty means open without a password. The
        /// prompt dialog replaces it with whatever the user types, and cancelling the dialog sets
        /// it to null.
        /// </summary>
        public String OpenPassword = null;

        /// <summary>
        /// When non-empty, the Start methods encrypt the source into a temporary copy with this
        /// value as both user and owner password. The page overloads then open every input with it
        /// and ignore OpenPassword.
        /// </summary>
        public String SavePassword = null;

        /// <summary>
        /// Writes every page of FileOpenAs into a new, unencrypted document at FileSaveAs, so the
        /// result has no open password. It returns true on success and throws on any failure,
        /// including when the user cancels the password prompt.
        /// </summary>
        [ComVisible(true)]
        public Boolean SaveAsPasswordRemove(String FileOpenAs, String FileSaveAs)
        {
            // A local copy of OpenPassword, so a password typed into the retry dialog here never
            // changes the shared field.
            String OpenPasswordNew = "";

            if (OpenPassword != null)
                OpenPasswordNew = OpenPassword;

            // Retry loop. A "Bad user password" failure shows the dialog and restarts the whole
            // copy with the typed password, and the break after the try block ends the loop once a
            // copy completes.
            while (true)
            {
                try
                {
                    PdfReader reader;

                    // An empty or null password opens the file without decryption. Otherwise the
                    // string is turned into bytes one character at a time by ConvertToByte.
                    if (OpenPasswordNew == "" || OpenPasswordNew == null)
                        reader = new PdfReader(FileOpenAs);
                    else
                        reader = new PdfReader(FileOpenAs, ConvertToByte(OpenPasswordNew));

                    Document document = new Document();

                    // FileMode.Create truncates an existing target, so a retry after a wrong
                    // password starts the output from nothing again.
                    PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(FileSaveAs, FileMode.Create));

                    document.Open();
                    // Only the size used when the document opens. Each loop pass below sets the
                    // size of its own page before creating it.
                    document.SetPageSize(PageSize.Ledger.Rotate());

                    PdfContentByte cb = writer.DirectContent;

                    // iText numbers pages from 1, so the loop runs up to and including
                    // NumberOfPages.
                    for (int pageNumber = 1; pageNumber <= reader.NumberOfPages; pageNumber++)
                    {
                        // The size has to be set before NewPage, because the new page takes the
                        // current size. GetPageSizeWithRotation swaps width and height for pages
                        // rotated by 90 or 270 degrees.
                        document.SetPageSize(reader.GetPageSizeWithRotation(pageNumber));
                        document.NewPage();

                        PdfImportedPage page = writer.GetImportedPage(reader, pageNumber);
                        int rotation = reader.GetPageRotation(pageNumber);

                        // A page rotated by 90 or 270 is drawn with the matrix (0, -1, 1, 0, 0,
                        // h), which maps a point (x, y) to (y, h − x). For an unrotated 600 × 800
                        // page stored with rotation 90, h is 600. So the corner (600, 0) lands at
                        // (0, 0) and the content fills the 800 × 600 target page. Rotation 180 is
                        // not matched here and goes to the identity branch.
                        if (rotation == 90 || rotation == 270)
                            cb.AddTemplate(page, 0, -1f, 1f, 0, 0,
                               reader.GetPageSizeWithRotation(pageNumber).Height);
                        else
                            cb.AddTemplate(page, 1f, 0, 0, 1f, 0, 0);
                    }

                    // Closing the document finishes the PDF output.
                    document.Close();
                }
                catch (Exception Ex)
                {
                    // The wrong-password case is recognised only by this exact message text. Any
                    // other failure is thrown again as a plain Exception that carries just the
                    // original message.
                    if (Ex.Message == "Bad user password")
                    {
                        FormPassword FormPassword = new FormPassword();
                        FormPassword.Text = "Open Password";
                        // The label shows only the file name. The Substring skips the parent
                        // directory and its separator, so "C:\docs\a.pdf" has a parent of length 7
                        // and the label shows "a.pdf".
                        FormPassword.label2.Text = "'" + FileOpenAs.Substring(System.IO.Directory.GetParent(FileOpenAs).FullName.Length + 1) + "' is protected. Please enter a document open password.";

                        if (FormPassword.ShowDialog() == DialogResult.OK)
                        {
                            OpenPasswordNew = FormPassword.Password.Text;
                            continue;
                        }
                        else
                        {
                            // Cancelling ends the method with an exception instead of a false
                            // return value.
                            OpenPasswordNew = null;
                            throw new Exception("The operation was canceled by the user.\r\n");
                        }
                    }
                    else
                        throw new Exception(Ex.Message);
                }

                break;
            }

            return true;
        }

        /// <summary>
        /// Token signing driver. It opens OpenAs, optionally writes an encrypted copy, and then
        /// signs the pages chosen by PInfo.sigOnPage through the three-argument overload. It
        /// returns that overload's result, or false when copying the final file fails. Password
        /// prompts retry in a loop, and cancelling one throws.
        /// </summary>
        [ComVisible(true)]
        public Boolean SignTokenStart()
        {
            PdfReader reader;
            // Stays false when sigOnPage matches none of the cases in the switch below.
            Boolean returnValue = false;

            String tempPath = "", SaveAsSource = "";            

            while (true)
            {
                try
                {
                    // A fixed folder name under the user's temp path. Deleting it first removes
                    // files left over from an earlier run before new temporary files are written.
                    tempPath = Path.GetTempPath() + "PDFStamp\\";

                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, true);

                    if (OpenPassword == "" || OpenPassword == null)
                        reader = new PdfReader(OpenAs);
                    else
                        reader = new PdfReader(OpenAs, ConvertToByte(OpenPassword));

                    // With SavePassword set, the source is encrypted once before any signature is
                    // added. All signing passes then append to that encrypted copy.
                    if (SavePassword != "" && SavePassword != null)
                    {
                        SaveAsSource = OpenAs;
                        System.IO.Directory.CreateDirectory(tempPath);

                        if (Directory.Exists(tempPath))
                        {
                            // The boolean argument selects the stronger key length, and the same
                            // password is used for both user and owner. Only printing and
                            // screen-reader access are granted. FileMode.Append writes a new file
                            // here, because the folder was deleted just before.
                            PdfEncryptor.Encrypt(reader, new FileStream(tempPath + "tempProtected.pdf", FileMode.Append), true, SavePassword, SavePassword, PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_SCREENREADERS);

                            // The field itself is redirected to the encrypted copy, so every
                            // signing call in the switch below reads that copy.
                            OpenAs = tempPath + "tempProtected.pdf";
                            // Reopening with SavePassword gives the switch a reader on the file
                            // that will actually be signed, for example to read NumberOfPages.
                            reader = new PdfReader(OpenAs, ConvertToByte(SavePassword));
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // The same prompt as in SaveAsPasswordRemove, except that the typed password
                    // is stored in the OpenPassword field. The retry also deletes and rebuilds the
                    // temp folder.
                    if (Ex.Message == "Bad user password")
                    {
                        FormPassword FormPassword = new FormPassword();
                        FormPassword.Text = "Open Password";
                        FormPassword.label2.Text = "'" + OpenAs.Substring(System.IO.Directory.GetParent(OpenAs).FullName.Length + 1) + "' is protected. Please enter a document open password.";

                        if (FormPassword.ShowDialog() == DialogResult.OK)
                        {
                            OpenPassword = FormPassword.Password.Text;
                            continue;
                        }
                        else
                        {
                            OpenPassword = null;
                            throw new Exception("The operation was canceled by the user.\r\n");
                        }
                    }
                    else
                        throw new Exception(Ex.Message);
                }

                break;
            }

            // Chooses the pages to sign. Each multi-page case chains its calls: every call reads
            // the previous temp file and writes temp{page}.pdf. Because each call appends a
            // signature, the earlier signatures remain in the later files.
            switch (PInfo.sigOnPage)
            {
                case PDFStamp.Parameters.ClassParameters.SigOnPage.First:
                    // Single signature on page 1, written straight to SaveAs without temp files
                    // unless SavePassword produced one.
                    returnValue = SignTokenStart(1, OpenAs, SaveAs);
                    break;
                case PDFStamp.Parameters.ClassParameters.SigOnPage.Last:
                    // Single signature on the last page, using the page count of the reader opened
                    // above.
                    returnValue = SignTokenStart(reader.NumberOfPages, OpenAs, SaveAs);
                    break;
                // Signs the first and the last page only. After page 1 the counter jumps to N−1,
                // and the loop increment makes it N. For a 5-page file that means page 1 and then
                // page 5. For a 1-page file the jump is skipped, so page 1 is signed once.
                case PDFStamp.Parameters.ClassParameters.SigOnPage.Both:
                    returnValue = true;
                    tempPath = Path.GetTempPath() + "PDFStamp\\";
                    SaveAsSource = OpenAs;

                    System.IO.Directory.CreateDirectory(tempPath);

                    if (Directory.Exists(tempPath))
                    {
                        for (int s = 1; s <= reader.NumberOfPages; s++)
                        {
                            // Once returnValue is false, the && skips the remaining signing calls,
                            // but SaveAsSource still moves on to file names that were never
                            // written. The copy below then throws, and the catch keeps the result
                            // false.
                            returnValue = returnValue && SignTokenStart(s, SaveAsSource, tempPath + "temp" + s.ToString() + ".pdf");
                            SaveAsSource = tempPath + "temp" + s.ToString() + ".pdf";

                            if (reader.NumberOfPages > 1 && s == 1)
                                s = reader.NumberOfPages - 1;
                        }

                        try
                        {
                            // Overwrites SaveAs with the last chained file and then removes the
                            // whole temp folder, including any encrypted copy.
                            System.IO.File.Copy(SaveAsSource, SaveAs, true);
                            Directory.Delete(tempPath, true);
                        }
                        catch { returnValue = false; }
                    }
                    else
                        returnValue = false;

                    break;
                // Signs every page in order, so an N-page file gets N signatures and passes
                // through N temp files.
                case PDFStamp.Parameters.ClassParameters.SigOnPage.All:
                    returnValue = true;
                    tempPath = Path.GetTempPath() + "PDFStamp\\";
                    SaveAsSource = OpenAs;

                    System.IO.Directory.CreateDirectory(tempPath);

                    if (Directory.Exists(tempPath))
                    {
                        for (int p = 1; p <= reader.NumberOfPages; p++)
                        {
                            returnValue = returnValue && SignTokenStart(p, SaveAsSource, tempPath + "temp" + p.ToString() + ".pdf");

                            // The token path stops at the first failed page and returns false at
                            // once, skipping both the copy to SaveAs and the temp cleanup.
                            if (!returnValue)
                                return false;

                            SaveAsSource = tempPath + "temp" + p.ToString() + ".pdf";
                        }

                        try
                        {
                            System.IO.File.Copy(SaveAsSource, SaveAs, true);
                            Directory.Delete(tempPath, true);
                        }
                        catch { returnValue = false; }
                    }
                    else
                        returnValue = false;

                    break;
                // sigOnPageCustomizeNo holds either one page number or a list such as "1,3-5".
                case PDFStamp.Parameters.ClassParameters.SigOnPage.Customize: 
                    
                    // The presence of a '-' or ',' is what selects list parsing. Anything else is
                    // treated as a single page number.
                    if (PInfo.sigOnPageCustomizeNo.Contains("-") || PInfo.sigOnPageCustomizeNo.Contains(","))
                    {
                        returnValue = true;
                        tempPath = Path.GetTempPath() + "PDFStamp\\";
                        SaveAsSource = OpenAs;

                        System.IO.Directory.CreateDirectory(tempPath);

                        if (Directory.Exists(tempPath))
                        {
                            // For "1,3-5" the parts are "1" and "3-5", so pages 1, 3, 4 and 5 are
                            // signed in that order, each writing temp{n}.pdf and passing it on.
                            String[] CustomizePage = PInfo.sigOnPageCustomizeNo.Split(',');

                            for (int p = 0; p < CustomizePage.Length; p++)
                            {
                                String[] IntRange = CustomizePage[p].Split('-');

                                if (IntRange.Length <= 1)
                                {
                                    // The "0" prefix turns a blank part into page 0. ToInt16
                                    // throws FormatException for non-digits and OverflowException
                                    // above 32767. These values are passed on without checking
                                    // them against the page count.
                                    int page = Convert.ToInt16("0" + IntRange[0].Trim());
                                    returnValue = returnValue && SignTokenStart(page, SaveAsSource, tempPath + "temp" + page.ToString() + ".pdf");
                                    SaveAsSource = tempPath + "temp" + page.ToString() + ".pdf";
                                }
                                else
                                {
                                    // Only the first two pieces of a part are used, so "2-4-9"
                                    // signs pages 2 to 4.
                                    int startRange = Convert.ToInt16("0" + IntRange[0].Trim());
                                    int endRange = Convert.ToInt16("0" + IntRange[1].Trim());

                                    // A reversed range such as "5-3" signs nothing for that part.
                                    for (int i = startRange; i <= endRange; i++)
                                    {
                                        returnValue = returnValue && SignTokenStart(i, SaveAsSource, tempPath + "temp" + i.ToString() + ".pdf");
                                        SaveAsSource = tempPath + "temp" + i.ToString() + ".pdf";
                                    }
                                }
                            }

                            try
                            {
                                System.IO.File.Copy(SaveAsSource, SaveAs, true);
                                Directory.Delete(tempPath, true);
                            }
                            catch { returnValue = false; }
                        }
                        else
                            returnValue = false;
                    }
                    else
                    {
                        // Single-number form. A blank string gives 0 and is raised to page 1. A
                        // number larger than the page count is lowered to the last page, so "9" on
                        // a 4-page file signs page 4.
                        int pageNo = Convert.ToInt16("0" + PInfo.sigOnPageCustomizeNo);

                        if (pageNo == 0)
                        {
                            pageNo = 1;
                        }

                        if (pageNo > reader.NumberOfPages)
                            returnValue = SignTokenStart(reader.NumberOfPages, OpenAs, SaveAs);
                        else
                            returnValue = SignTokenStart(pageNo, OpenAs, SaveAs);
                    }

                    break;
            }

            // With SavePassword set, the encrypted copy sits in the temp folder, and the First,
            // Last and single-number paths never delete that folder themselves, so it is removed
            // here.
            if (SavePassword != "" && SavePassword != null)
            {
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);
            }

            return returnValue;
        }

        /// <summary>
        /// Adds one signature on the given page by external signing. It reserves space for the
        /// signature, hashes the signed byte ranges with SHA-1, has the token sign that hash, and
        /// embeds the result. The parameters hide the fields of the same name. It returns false
        /// only when the token returns no signature, and other failures arrive as exceptions.
        /// </summary>
        [ComVisible(true)]
        public Boolean SignTokenStart(int page, String OpenAs, String SaveAs)
        {

            PdfReader reader;

            // When SavePassword is set, every input is the encrypted copy or a file made from it,
            // so SavePassword opens it regardless of OpenPassword.
            if (SavePassword == "" || SavePassword == null)
            {
                if (OpenPassword == "" || OpenPassword == null)
                    reader = new PdfReader(OpenAs);
                else
                    reader = new PdfReader(OpenAs, ConvertToByte(OpenPassword));
            }
            else
            {
                reader = new PdfReader(OpenAs, ConvertToByte(SavePassword));
            }

            // Closed explicitly on both exit paths below.
            FileStream fout = new FileStream(SaveAs, FileMode.Create, FileAccess.Write);
            // Keeps the PDF version ('\0'), builds the output in memory (null temp file), and
            // works in append mode (true). Append mode keeps the earlier revisions and signatures
            // byte for byte, which is what lets the chained calls stack signatures.
            PdfStamper stp = PdfStamper.CreateSignature(reader, fout, '\0', null, true);
            stp.MoreInfo = this.MetaData.GetMetaData();
            stp.XmpMetadata = this.MetaData.GetStreamedMetaData();
            PdfSignatureAppearance sap = stp.SignatureAppearance;

            // Only the certificate chain is given, with no private key. The signature bytes are
            // produced by the token further below and inserted by hand.
            sap.SetCrypto(null, this.TokenCertificate.Chain, null, PdfSignatureAppearance.WincerSigned);

            // Empty strings leave the appearance value unset. Other values, including null, are
            // copied as they are.
            if (PInfo.Reason != "")
                sap.Reason = PInfo.Reason;

            if (PInfo.Contact != "")
                sap.Contact = PInfo.Contact;

            if (PInfo.Location != "")
                sap.Location = PInfo.Location;

            // Without a visible signature, the field is added without a rectangle on any page, so
            // the page argument has no effect.
            if (PInfo.isVisibleSign)
            {
                // GetNewSigName picks a field name not yet used in the document, so signatures
                // stacked over chained files do not collide.
                sap.SetVisibleSignature(PInfo.rectangle, page, sap.GetNewSigName());

                String subjectName = this.TokenCertificate.GetFieldValue("CN");
                Font cnFont = FontFactory.GetFont("Helvetica", 10, iTextSharp.text.Font.NORMAL);
                sap.Layer2Font = cnFont;

                // Layer 2 is the text layer of the signature appearance. Every line and image
                // below is drawn into it in PDF units, with y = 0 at the bottom of the rectangle.
                PdfTemplate layer = stp.SignatureAppearance.GetLayer(2);
                float posX = 1, posY = layer.Height;

                // Reserves 20 units plus 10 for each visible line, and date and time share one
                // line. With name, date and reason visible, that is 20 + 30 = 50.
                float totHeight = 20 + (PInfo.isVisibleCertificateName ? 10 : 0) + (PInfo.isVisibleSerialNo ? 10 : 0) + ((PInfo.isVisibleDate || PInfo.isVisibleTime) ? 10 : 0) + (PInfo.isVisibleReason ? 10 : 0) + (PInfo.isVisibleLocation ? 10 : 0) + (PInfo.isVisibleContact ? 10 : 0) + (PInfo.isVisibleDistinguishedName ? 10 : 0);

                // posY becomes the smaller of the rectangle height and totHeight. With 50 above,
                // the lines land at y = 30, 20 and 10, so the last line sits at y = 10 whenever
                // the rectangle is tall enough.
                if (totHeight < posY)
                    posY = totHeight;

                // The first image pass draws before the text, which happens when the image is a
                // background or left-aligned. Centre and right images that are not backgrounds are
                // drawn after the text block, further below.
                if (PInfo.isVisibleBackImage && PInfo.ImagePath != "" && (PInfo.isImageAsBackground || PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Left))
                {
                    if (File.Exists(PInfo.ImagePath))
                    {
                        Image img = Image.GetInstance(PInfo.ImagePath);

                        if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.AutoFit)
                        {
                            // AutoFit keeps the aspect ratio and fits the image into the full
                            // width and the height above the lowest 10 units of the text block.
                            img.ScaleToFit(layer.Width, (posY - 10));
                        }
                        else if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.Stretch)
                        {
                            // Stretch fits the image into a square whose side is the smaller
                            // dimension of the layer, still keeping the aspect ratio.
                            float dim = Math.Min(layer.Width, layer.Height);
                            img.ScaleToFit(dim, dim);
                        }
                        else
                        {
                            img.ScalePercent(100);
                        }

                        if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Left)
                        {                            
                            img.SetAbsolutePosition(0, 0);                      
                        }
                        else if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Center)
                        {
                            // Centre example: a 200-wide layer with an image scaled to 60 wide
                            // gives x = (200 − 60) / 2 = 70.
                            img.SetAbsolutePosition((layer.Width - img.ScaledWidth) / 2, 0);
                        }
                        else
                        {
                            img.SetAbsolutePosition(layer.Width - img.ScaledWidth, 0);                          
                        }

                        img.Alignment = Element.ALIGN_BOTTOM;
                        layer.AddImage(img);

                        // Left-aligned images that are not backgrounds push the text 5 units past
                        // their right edge. For example, an image scaled to 40 wide starts the
                        // text at x = 45.
                        if (PInfo.isImageAsBackground)
                        {
                            posX = 1;
                        }
                        else
                        {
                            posX = img.ScaledWidth + 5;
                        }
                    }
                }

                // Moves down once before the first line, so the top line sits 20 units under posY.
                // Each line below then subtracts another 10.
                posY -= 10;

                layer.BeginText();

                if (PInfo.isVisibleCertificateName)
                {
                    // Only the size after '|' is used here, parsed with the current culture, and
                    // the font is always Helvetica. A string without exactly one '|' falls back to
                    // size 10 for this line and 7 for the others.
                    String[] font = PInfo._CerNameFont.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 10);
                    }

                    // ShowTextAligned positions each line itself from posX and posY, so the matrix
                    // set here does not decide where the lines go.
                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    // The line is the trimmed heading, a space, and the certificate's CN value.
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, PInfo.SignatureHeading.Trim() + " " + subjectName, posX, posY, 0);
                }

                if (PInfo.isVisibleSerialNo)
                {
                    String[] font = PInfo._serialno.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    // Prints the certificate's serial number field after a fixed label.
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "SerialNumber:" + this.TokenCertificate.GetFieldValue("serialnumber"), posX, posY, 0);
                }

                if (PInfo.isVisibleDate || PInfo.isVisibleTime)
                {
                    String[] font = PInfo._date.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;

                    // Every variant is labelled "Date: " and ends with the UTC offset from zzz,
                    // such as +05:30. Date only drops the time, and time only drops the date.
                    if (PInfo.isVisibleDate && PInfo.isVisibleTime)
                        layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Date: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss zzz"), posX, posY, 0);
                    else if(PInfo.isVisibleDate)
                        layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Date: " + DateTime.Now.ToString("dd.MM.yyyy zzz") , posX, posY, 0);
                    else if (PInfo.isVisibleTime)
                        layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Date: " + DateTime.Now.ToString("HH:mm:ss zzz"), posX, posY, 0);
                }

                if (PInfo.isVisibleReason)
                {
                    String[] font = PInfo._reason.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Reason:" + PInfo.Reason, posX, posY, 0);
                }

                if (PInfo.isVisibleLocation)
                {
                    String[] font = PInfo._location.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Location:" + PInfo.Location, posX, posY, 0);
                }

                if (PInfo.isVisibleContact)
                {
                    String[] font = PInfo._contact.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Contact:" + PInfo.Contact, posX, posY, 0);
                }

                if (PInfo.isVisibleDistinguishedName)
                {
                    // Builds the distinguished-name line in the order C, S, L, O, OU, CN, skipping
                    // null or empty fields, and ends each part with ';'. A certificate with only O
                    // and CN set gives "O=X;CN=Y;".
                    String DN = (this.TokenCertificate.GetFieldValue("C") ?? "") != "" ? "C=" + this.TokenCertificate.GetFieldValue("C") + ";" : "";
                    DN += (this.TokenCertificate.GetFieldValue("S") ?? "") != "" ? "S=" + this.TokenCertificate.GetFieldValue("S") + ";" : "";
                    DN += (this.TokenCertificate.GetFieldValue("L") ?? "") != "" ? "L=" + this.TokenCertificate.GetFieldValue("L") + ";" : "";
                    DN += (this.TokenCertificate.GetFieldValue("O") ?? "") != "" ? "O=" + this.TokenCertificate.GetFieldValue("O") + ";" : "";
                    DN += (this.TokenCertificate.GetFieldValue("OU") ?? "") != "" ? "OU=" + this.TokenCertificate.GetFieldValue("OU") + ";" : "";
                    DN += (this.TokenCertificate.GetFieldValue("CN") ?? "") != "" ? "CN=" + this.TokenCertificate.GetFieldValue("CN") + ";" : "";

                    // Unlike the other lines, this one also uses the font name from the part
                    // before '|'.
                    String[] font = PInfo._distName.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont(font[0], BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;

                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, DN, posX, posY, 0);
                }

                // The text block is closed before the second image pass adds any image.
                layer.EndText();

                // The second image pass is for centre or right alignment without a background. It
                // recomputes the same height limit and draws after the text. The image's position
                // does not shift the text, which is already placed.
                if (PInfo.isVisibleBackImage && PInfo.ImagePath != "" && !PInfo.isImageAsBackground && PInfo.ImageAlign != PDFStamp.Parameters.ClassParameters.imgAlign.Left)
                {
                    posY = layer.Height;
                    posX = 1;

                    totHeight = 20 + (PInfo.isVisibleCertificateName ? 10 : 0) + (PInfo.isVisibleSerialNo ? 10 : 0) + ((PInfo.isVisibleDate || PInfo.isVisibleTime) ? 10 : 0) + (PInfo.isVisibleReason ? 10 : 0) + (PInfo.isVisibleLocation ? 10 : 0) + (PInfo.isVisibleContact ? 10 : 0) + (PInfo.isVisibleDistinguishedName ? 10 : 0);

                    if (totHeight < posY)
                        posY = totHeight;

                    if (File.Exists(PInfo.ImagePath))
                    {
                        Image img = Image.GetInstance(PInfo.ImagePath);

                        if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.AutoFit)
                        {
                            img.ScaleToFit(layer.Width, (posY - 10));
                        }
                        else if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.Stretch)
                        {
                            float dim = Math.Min(layer.Width, layer.Height);
                            img.ScaleToFit(dim, dim);
                        }
                        else
                        {
                            img.ScalePercent(100);
                        }

                        if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Left)
                        {
                            img.SetAbsolutePosition(0, 0);
                        }
                        else if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Center)
                        {
                            img.SetAbsolutePosition((layer.Width - img.ScaledWidth) / 2, 0);
                        }
                        else
                        {
                            img.SetAbsolutePosition(layer.Width - img.ScaledWidth, 0);
                        }

                        img.Alignment = Element.ALIGN_BOTTOM;
                        layer.AddImage(img);
                    }
                }
            }

            // The signature dictionary declares a PKCS#7 signature over a SHA-1 digest and copies
            // in the time, reason, location and contact.
            PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Sha1);
            dic.Date = new PdfDate(sap.SignDate);
            dic.Reason = sap.Reason;
            dic.Location = sap.Location;
            dic.Contact = sap.Contact;
            
            sap.CryptoDictionary = dic;

            // Reserves 4000 bytes for the signature. Contents is written in hex, two characters
            // per byte, plus the two angle brackets, which gives 4000 × 2 + 2 = 8002 characters.
            int csize = 4000;
            System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();

            exc[PdfName.Contents] = csize * 2 + 2;

            // PreClose writes the whole file except the Contents placeholder, which fixes the byte
            // ranges that are hashed next.
            sap.PreClose(exc);

            HashAlgorithm sha = new SHA1CryptoServiceProvider();
            // RangeStream returns every byte outside the placeholder, and it is read here in 8 KB
            // chunks.
            Stream s = sap.RangeStream;

            int read = 0;
            byte[] buff = new byte[8192];

            while ((read = s.Read(buff, 0, buff.Length)) > 0)
                sha.TransformBlock(buff, 0, read, buff, 0);

            // A zero-length final block completes the digest so that sha.Hash can be read.
            sha.TransformFinalBlock(buff, 0, 0);
            // Processes pending Windows messages before and after the token call.
            Application.DoEvents();

            // The token signs the 20-byte SHA-1 hash, and null means no signature was produced.
            byte[] pk = this.TokenCertificate.SignMsg(sha.Hash, this.TokenCertificate.Card, false);

            Application.DoEvents();

            // On failure, the stream is closed and the partial output is deleted, ignoring delete
            // errors. The stamper is not closed.
            if (pk == null)
            {
                fout.Close();

                try
                {
                    System.IO.File.Delete(SaveAs);
                }
                catch { }

                return false;
            }

            // The signature is copied into a zero-filled buffer of exactly csize bytes, and the
            // zeros pad out the reserved space. A signature longer than 4000 bytes makes
            // Array.Copy throw.
            byte[] outc = new byte[csize];

            PdfDictionary dic2 = new PdfDictionary();

            System.Array.Copy(pk, 0, outc, 0, pk.Length);

            dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
            // Close writes the hex signature into the placeholder and finishes the file.
            sap.Close(dic2);

            fout.Close();

            return true;
        }

        /// <summary>
        /// PFX signing driver. It follows the same steps as SignTokenStart(), including the
        /// password prompts, the optional encryption into the temp folder, the page selection and
        /// the chaining of temp files. The one difference is in the All case, where a failed page
        /// does not end the method early.
        /// </summary>
        [ComVisible(true)]
        public Boolean SignPFXStart()
        {
            PdfReader reader;
            Boolean returnValue = false;

            String tempPath = "", SaveAsSource = "";

            while (true)
            {
                try
                {
                    tempPath = Path.GetTempPath() + "PDFStamp\\";

                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, true);

                    if (OpenPassword == "" || OpenPassword == null)
                        reader = new PdfReader(OpenAs);
                    else
                        reader = new PdfReader(OpenAs, ConvertToByte(OpenPassword));

                    // As in the token path, the source is encrypted first and OpenAs is pointed at
                    // the temp copy.
                    if (SavePassword != "" && SavePassword != null)
                    {
                        SaveAsSource = OpenAs;
                        System.IO.Directory.CreateDirectory(tempPath);

                        if (Directory.Exists(tempPath))
                        {
                            PdfEncryptor.Encrypt(reader, new FileStream(tempPath + "tempProtected.pdf", FileMode.Append), true, SavePassword, SavePassword, PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_SCREENREADERS);

                            OpenAs = tempPath + "tempProtected.pdf";
                            reader = new PdfReader(OpenAs, ConvertToByte(SavePassword));
                        }
                    }
                }
                catch (Exception Ex)
                {
                    if (Ex.Message == "Bad user password")
                    {
                        FormPassword FormPassword = new FormPassword();
                        FormPassword.Text = "Open Password";
                        FormPassword.label2.Text = "'" + OpenAs.Substring(System.IO.Directory.GetParent(OpenAs).FullName.Length + 1) + "' is protected. Please enter a document open password.";

                        if (FormPassword.ShowDialog() == DialogResult.OK)
                        {
                            OpenPassword = FormPassword.Password.Text;
                            continue;
                        }
                        else
                        {
                            OpenPassword = null;
                            throw new Exception("The operation was canceled by the user.\r\n");
                        }
                    }
                    else
                        throw new Exception(Ex.Message);
                }

                break;
            }

            // The same page selection and chaining as in the token driver, calling the PFX page
            // overload.
            switch (PInfo.sigOnPage)
            {
                case PDFStamp.Parameters.ClassParameters.SigOnPage.First:
                    returnValue = SignPFXStart(1, OpenAs, SaveAs);
                    break;
                case PDFStamp.Parameters.ClassParameters.SigOnPage.Last:
                    returnValue = SignPFXStart(reader.NumberOfPages, OpenAs, SaveAs);
                    break;
                // The same first-and-last jump: after page 1 the counter is set to N−1, so a
                // 5-page file is signed on pages 1 and 5.
                case PDFStamp.Parameters.ClassParameters.SigOnPage.Both:
                    returnValue = true;
                    tempPath = Path.GetTempPath() + "PDFStamp\\";
                    SaveAsSource = OpenAs;

                    System.IO.Directory.CreateDirectory(tempPath);

                    if (Directory.Exists(tempPath))
                    {
                        for (int s = 1; s <= reader.NumberOfPages; s++)
                        {
                            returnValue = returnValue && SignPFXStart(s, SaveAsSource, tempPath + "temp" + s.ToString() + ".pdf");
                            SaveAsSource = tempPath + "temp" + s.ToString() + ".pdf";

                            if (reader.NumberOfPages > 1 && s == 1)
                                s = reader.NumberOfPages - 1;
                        }

                        try
                        {
                            System.IO.File.Copy(SaveAsSource, SaveAs, true);
                            Directory.Delete(tempPath, true);
                        }
                        catch { returnValue = false; }
                    }
                    else
                        returnValue = false;

                    break;
                case PDFStamp.Parameters.ClassParameters.SigOnPage.All:
                    returnValue = true;
                    tempPath = Path.GetTempPath() + "PDFStamp\\";
                    SaveAsSource = OpenAs;

                    System.IO.Directory.CreateDirectory(tempPath);

                    if (Directory.Exists(tempPath))
                    {
                        for (int p = 1; p <= reader.NumberOfPages; p++)
                        {
                            // A failure skips the remaining pages through the &&, and the loop
                            // still runs to the end. The copy of a file that was never written
                            // then fails, and the catch sets false.
                            returnValue = returnValue && SignPFXStart(p, SaveAsSource, tempPath + "temp" + p.ToString() + ".pdf");
                            SaveAsSource = tempPath + "temp" + p.ToString() + ".pdf";
                        }

                        try
                        {
                            System.IO.File.Copy(SaveAsSource, SaveAs, true);
                            Directory.Delete(tempPath, true);
                        }
                        catch { returnValue = false; }
                    }
                    else
                        returnValue = false;

                    break;
                case PDFStamp.Parameters.ClassParameters.SigOnPage.Customize:

                    // List parsing on '-' or ',', with the same "0"-prefixed Int16 conversion and
                    // the same reversed-range behaviour as in the token path.
                    if (PInfo.sigOnPageCustomizeNo.Contains("-") || PInfo.sigOnPageCustomizeNo.Contains(","))
                    {
                        returnValue = true;
                        tempPath = Path.GetTempPath() + "PDFStamp\\";
                        SaveAsSource = OpenAs;

                        System.IO.Directory.CreateDirectory(tempPath);

                        if (Directory.Exists(tempPath))
                        {
                            String[] CustomizePage = PInfo.sigOnPageCustomizeNo.Split(',');

                            for (int p = 0; p < CustomizePage.Length; p++)
                            {
                                String[] IntRange = CustomizePage[p].Split('-');

                                if (IntRange.Length <= 1)
                                {
                                    int page = Convert.ToInt16("0" + IntRange[0].Trim());
                                    returnValue = returnValue && SignPFXStart(page, SaveAsSource, tempPath + "temp" + page.ToString() + ".pdf");
                                    SaveAsSource = tempPath + "temp" + page.ToString() + ".pdf";
                                }
                                else
                                {
                                    int startRange = Convert.ToInt16("0" + IntRange[0].Trim());
                                    int endRange = Convert.ToInt16("0" + IntRange[1].Trim());

                                    for (int i = startRange; i <= endRange; i++)
                                    {
                                        returnValue = returnValue && SignPFXStart(i, SaveAsSource, tempPath + "temp" + i.ToString() + ".pdf");
                                        SaveAsSource = tempPath + "temp" + i.ToString() + ".pdf";
                                    }
                                }
                            }

                            try
                            {
                                System.IO.File.Copy(SaveAsSource, SaveAs, true);
                                Directory.Delete(tempPath, true);
                            }
                            catch { returnValue = false; }
                        }
                        else
                            returnValue = false;
                    }
                    else
                    {
                        // Blank gives page 1, and a number past the end gives the last page,
                        // exactly as in the token driver.
                        int pageNo = Convert.ToInt16("0" + PInfo.sigOnPageCustomizeNo);

                        if (pageNo == 0)
                        {
                            pageNo = 1;
                        }

                        if (pageNo > reader.NumberOfPages)
                            returnValue = SignPFXStart(reader.NumberOfPages, OpenAs, SaveAs);
                        else
                            returnValue = SignPFXStart(pageNo, OpenAs, SaveAs);
                    }

                    break;
            }

            // Removes the temp folder holding the encrypted copy, which the single-page cases
            // leave behind.
            if (SavePassword != "" && SavePassword != null)
            {
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, true);
            }

            return returnValue;
        }

        /// <summary>
        /// Adds one signature on the given page with the PFX private key. iText builds and embeds
        /// the signature itself when the stamper closes, so no hash is computed here. The method
        /// always returns true, and any failure surfaces as an exception.
        /// </summary>
        [ComVisible(true)]
        public Boolean SignPFXStart(int page, String OpenAs, String SaveAs)
        {
            PdfReader reader;

            if (SavePassword == "" || SavePassword == null)
            {
                if (OpenPassword == "" || OpenPassword == null)
                    reader = new PdfReader(OpenAs);
                else
                    reader = new PdfReader(OpenAs, ConvertToByte(OpenPassword));
            }
            else
            {
                reader = new PdfReader(OpenAs, ConvertToByte(SavePassword));
            }

            FileStream fout = new FileStream(SaveAs, FileMode.Create, FileAccess.Write);
            // Same settings as the token overload: unchanged version, output built in memory, and
            // append mode so earlier signatures stay valid.
            PdfStamper stp = PdfStamper.CreateSignature(reader, fout, '\0', null, true);

            // Metadata is written only when at least one of the six properties holds text.
            if (!(this.MetaData.Author == "" && this.MetaData.Title == "" && this.MetaData.Subject == "" && this.MetaData.Keywords == "" && this.MetaData.Creator == "" && this.MetaData.Producer == ""))
            {
                stp.MoreInfo = this.MetaData.GetMetaData();
                stp.XmpMetadata = this.MetaData.GetStreamedMetaData();
            }

            PdfSignatureAppearance sap = stp.SignatureAppearance;

            // Passing the private key lets iText produce the signature on Close, with no reserved
            // buffer or manual hashing.
            sap.SetCrypto(this.PFXCertificate.PrivateKey, this.PFXCertificate.Chain, null, PdfSignatureAppearance.WincerSigned);

            if (PInfo.Reason != "")
                sap.Reason = PInfo.Reason;

            if (PInfo.Contact != "")
                sap.Contact = PInfo.Contact;

            if (PInfo.Location != "")
                sap.Location = PInfo.Location;

            // The visible stamp layout matches the token overload line for line, with its values
            // read from PFXCertificate.
            if (PInfo.isVisibleSign)
            {
                sap.SetVisibleSignature(PInfo.rectangle, page, sap.GetNewSigName());

                String subjectName = this.PFXCertificate.GetFieldValue("CN");
                Font cnFont = FontFactory.GetFont("Helvetica", 10, iTextSharp.text.Font.NORMAL);
                sap.Layer2Font = cnFont;

                PdfTemplate layer = stp.SignatureAppearance.GetLayer(2);
                float posX = 1, posY = layer.Height;

                // 20 units plus 10 for each visible line, capped by the rectangle height on the
                // next lines.
                float totHeight = 20 + (PInfo.isVisibleCertificateName ? 10 : 0) + (PInfo.isVisibleSerialNo ? 10 : 0) + ((PInfo.isVisibleDate || PInfo.isVisibleTime) ? 10 : 0) + (PInfo.isVisibleReason ? 10 : 0) + (PInfo.isVisibleLocation ? 10 : 0) + (PInfo.isVisibleContact ? 10 : 0) + (PInfo.isVisibleDistinguishedName ? 10 : 0);

                if (totHeight < posY)
                    posY = totHeight;

                // Background or left-aligned images are drawn before the text and may move the
                // text's x position.
                if (PInfo.isVisibleBackImage && PInfo.ImagePath != "" && (PInfo.isImageAsBackground || PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Left))
                {
                    if (File.Exists(PInfo.ImagePath))
                    {
                        Image img = Image.GetInstance(PInfo.ImagePath);

                        if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.AutoFit)
                        {
                            img.ScaleToFit(layer.Width, (posY - 10));
                        }
                        else if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.Stretch)
                        {
                            float dim = Math.Min(layer.Width, layer.Height);
                            img.ScaleToFit(dim, dim);
                        }
                        else
                        {
                            img.ScalePercent(100);
                        }

                        if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Left)
                        {
                            img.SetAbsolutePosition(0, 0);
                        }
                        else if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Center)
                        {
                            img.SetAbsolutePosition((layer.Width - img.ScaledWidth) / 2, 0);
                        }
                        else
                        {
                            img.SetAbsolutePosition(layer.Width - img.ScaledWidth, 0);
                        }
                        
                        img.Alignment = Element.ALIGN_BOTTOM;
                        layer.AddImage(img);

                        if (PInfo.isImageAsBackground)
                        {
                            posX = 1;
                        }
                        else
                        {
                            posX = img.ScaledWidth + 5;
                        }
                    }
                }

                // Drops 10 units before the first line. With posY at 50 and three lines, they land
                // at 30, 20 and 10.
                posY -= 10;

                layer.BeginText();

                if (PInfo.isVisibleCertificateName)
                {
                    // The size comes from the part after '|' and the font is always Helvetica,
                    // with 10 as the default size for this line.
                    String[] font = PInfo._CerNameFont.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 10);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, PInfo.SignatureHeading.Trim() + " " + subjectName, posX, posY, 0);
                }

                if (PInfo.isVisibleSerialNo)
                {
                    String[] font = PInfo._serialno.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    // Shows the certificate's serial number field after a fixed label.
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "SerialNumber:" + this.PFXCertificate.GetFieldValue("serialnumber"), posX, posY, 0);
                }

                if (PInfo.isVisibleDate || PInfo.isVisibleTime)
                {
                    String[] font = PInfo._date.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;

                    // Date, time or both, each followed by the UTC offset.
                    if (PInfo.isVisibleDate && PInfo.isVisibleTime)
                        layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Date: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss zzz"), posX, posY, 0);
                    else if (PInfo.isVisibleDate)
                        layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Date: " + DateTime.Now.ToString("dd.MM.yyyy zzz"), posX, posY, 0);
                    else if (PInfo.isVisibleTime)
                        layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Date: " + DateTime.Now.ToString("HH:mm:ss zzz"), posX, posY, 0);
                }

                if (PInfo.isVisibleReason)
                {
                    String[] font = PInfo._reason.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Reason:" + PInfo.Reason, posX, posY, 0);
                }

                if (PInfo.isVisibleLocation)
                {
                    String[] font = PInfo._location.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Location:" + PInfo.Location, posX, posY, 0);
                }

                if (PInfo.isVisibleContact)
                {
                    String[] font = PInfo._contact.Split('|');

                    if (font.Length == 2)
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, "Contact:" + PInfo.Contact, posX, posY, 0);
                }

                if (PInfo.isVisibleDistinguishedName)
                {
                    // Builds the same C, S, L, O, OU, CN string as the token path from the PFX
                    // certificate, skipping empty fields.
                    String DN = (this.PFXCertificate.GetFieldValue("C") ?? "") != "" ? "C=" + this.PFXCertificate.GetFieldValue("C") + ";" : "";
                    DN += (this.PFXCertificate.GetFieldValue("S") ?? "") != "" ? "S=" + this.PFXCertificate.GetFieldValue("S") + ";" : "";
                    DN += (this.PFXCertificate.GetFieldValue("L") ?? "") != "" ? "L=" + this.PFXCertificate.GetFieldValue("L") + ";" : "";
                    DN += (this.PFXCertificate.GetFieldValue("O") ?? "") != "" ? "O=" + this.PFXCertificate.GetFieldValue("O") + ";" : "";
                    DN += (this.PFXCertificate.GetFieldValue("OU") ?? "") != "" ? "OU=" + this.PFXCertificate.GetFieldValue("OU") + ";" : "";
                    DN += (this.PFXCertificate.GetFieldValue("CN") ?? "") != "" ? "CN=" + this.PFXCertificate.GetFieldValue("CN") + ";" : "";

                    String[] font = PInfo._distName.Split('|');

                    if (font.Length == 2)
                    {
                        // The font name before '|' is used only for this line.
                        BaseFont bf = BaseFont.CreateFont(font[0], BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, Convert.ToSingle(Convert.ToDouble(font[1])));
                    }
                    else
                    {
                        BaseFont bf = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
                        layer.SetFontAndSize(bf, 7);
                    }

                    layer.SetTextMatrix(1, 1);
                    posY = posY - 10;
                    layer.ShowTextAligned(PdfContentByte.ALIGN_LEFT, DN, posX, posY, 0);
                }

                layer.EndText();

                // Centre- and right-aligned images that are not backgrounds are drawn after the
                // text, using the same scaling rules.
                if (PInfo.isVisibleBackImage && PInfo.ImagePath != "" && !PInfo.isImageAsBackground && PInfo.ImageAlign != PDFStamp.Parameters.ClassParameters.imgAlign.Left)
                {
                    posY = layer.Height;
                    posX = 1;

                    totHeight = 20 + (PInfo.isVisibleCertificateName ? 10 : 0) + (PInfo.isVisibleSerialNo ? 10 : 0) + ((PInfo.isVisibleDate || PInfo.isVisibleTime) ? 10 : 0) + (PInfo.isVisibleReason ? 10 : 0) + (PInfo.isVisibleLocation ? 10 : 0) + (PInfo.isVisibleContact ? 10 : 0) + (PInfo.isVisibleDistinguishedName ? 10 : 0);

                    if (totHeight < posY)
                        posY = totHeight;

                    if (File.Exists(PInfo.ImagePath))
                    {
                        Image img = Image.GetInstance(PInfo.ImagePath);

                        if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.AutoFit)
                        {
                            img.ScaleToFit(layer.Width, (posY - 10));
                        }
                        else if (PInfo.ImagePosition == PDFStamp.Parameters.ClassParameters.imgPosition.Stretch)
                        {
                            float dim = Math.Min(layer.Width, layer.Height);
                            img.ScaleToFit(dim, dim);
                        }
                        else
                        {
                            img.ScalePercent(100);
                        }

                        if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Left)
                        {
                            img.SetAbsolutePosition(0, 0);
                        }
                        else if (PInfo.ImageAlign == PDFStamp.Parameters.ClassParameters.imgAlign.Center)
                        {
                            img.SetAbsolutePosition((layer.Width - img.ScaledWidth) / 2, 0);
                        }
                        else
                        {
                            img.SetAbsolutePosition(layer.Width - img.ScaledWidth, 0);
                        }

                        img.Alignment = Element.ALIGN_BOTTOM;
                        layer.AddImage(img);
                    }
                }
            }

            // Closing the stamper signs with the private key and writes the file. The output
            // stream is then closed separately.
            stp.Close();
            fout.Close();

            return true;
        }

        /// <summary>
        /// Sends one message through SMTP and returns a status string: "Send Successfully", a
        /// validation text, or the error message. Setting ErrorAsSilent suppresses every message
        /// box, so only the returned string reports a problem.
        /// </summary>
        [ComVisible(true)]
        public String SendEMail(String SenderMailID, String HostName, String Password, String PortNo, String ReceiverMailID, String Subject, String Message, String Attachments, Boolean ErrorAsSilent)
        {
            MailMessage mail;
            SmtpClient smtp;            

            // The checks run in order and the first one that fails returns. An account is complete
            // only with sender, host, password and port, and a blank recipient or subject is also
            // rejected.
            if (SenderMailID.Trim() == "" || HostName.Trim() == "" || Password.Trim() == "" || PortNo.Trim() == "")
            {
                if (!ErrorAsSilent)
                    MessageBox.Show("You do not have account configured for sending e-mail.", "Send Mail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                
                return "You do not have account configured for sending e-mail.";
            }
            else if (ReceiverMailID.Trim() == "")
            {
                if (!ErrorAsSilent)
                    MessageBox.Show("The message could not be sent.\nYou must specify recipient for the message.", "Send Mail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                
                return "The message could not be sent.\nYou must specify recipient for the message.";
            }
            else if (Subject.Trim() == "")
            {
                if (!ErrorAsSilent)
                    MessageBox.Show("This message has no subject.", "Send Mail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                
                return "This message has no subject.";
            }

            smtp = new SmtpClient();
            // The sender address doubles as the SMTP user name.
            smtp.Credentials = new System.Net.NetworkCredential(SenderMailID, Password);
            // The port is parsed outside the try block, so a non-numeric port throws to the caller
            // instead of becoming a returned message.
            smtp.Port = Convert.ToInt32(PortNo);
            smtp.Host = HostName;
            // SSL is always requested, whatever the port.
            smtp.EnableSsl = true;

            mail = new MailMessage();
            // The recipients are separated by commas, and each part is handed to To.Add as it is.
            String[] Receipients = ReceiverMailID.Split(',');

            try
            {
                mail.From = new MailAddress(SenderMailID, "", System.Text.Encoding.UTF8);

                for (byte m = 0; m < Receipients.Length; m++)
                    mail.To.Add(Receipients[m]); 

                mail.Subject = Subject;
                mail.Body = Message;

                // Attachment paths are separated by commas, and empty entries are dropped, so ""
                // or a trailing comma adds nothing.
                String[] files = Attachments.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                for (byte mm = 0; mm < files.Length; mm++)
                    mail.Attachments.Add(new Attachment(files[mm]));

                AlternateView plainView = AlternateView.CreateAlternateViewFromString(Message, null, "text/html");
                // The body text is sent as HTML.
                mail.IsBodyHtml = true;

                // Asks the server to report delivery failures only.
                mail.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                mail.ReplyTo = new MailAddress(SenderMailID);

                smtp.Send(mail);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when one exists. The box uses the
                // outer message as its caption.
                String errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;

                if (!ErrorAsSilent)
                    MessageBox.Show(errorMessage, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                
                return errorMessage;
            }
            finally
            {
                // Both objects are disposed on every path out of the try, including the return
                // from the catch.
                mail.Dispose();
                smtp.Dispose();
            }

            return "Send Successfully";
        }

        /// <summary>
        /// Turns each character into one byte by keeping its low 8 bits, so "ab1" becomes 97, 98,
        /// 49. Characters above U+00FF lose their high byte. The callers pass it only strings they
        /// have already checked to be non-null and non-empty.
        /// </summary>
        private static byte[] ConvertToByte(string cVal)
        {
            byte[] bytes = new byte[cVal.Length];

            for (int l = 0; l < cVal.Length; l++)
            {
                char x = cVal[l];
                bytes[l] = (byte)x;
            }

            return bytes;
        }
    }
}
