/*
 * Exercises ClassPDFSigner end to end with xUnit. Each test builds its inputs inside a fresh
 * temporary folder: PDFs (some encrypted), a PNG seal and a file in the user's Documents. It then
 * runs a signer method and reads the result back with PdfReader. Signed output is checked by
 * verifying every signature and listing the pages the signatures sit on. Password prompts are
 * answered by a timer that finds the open FormPassword. The mail tests send through a local
 * SmtpServer and read the mail it stores under its Maildir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using PDFStamp;
using PDFStamp.MetaData;
using PDFStamp.Parameters;
using Xunit;

namespace Security.Tests
{
    public class ClassPDFSignerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder. That is why
        /// names like "in.pdf" and "out.pdf" can repeat across tests without clashing.
        /// </summary>
        private readonly String dir = Path.Combine(Path.GetTempPath(), "pdf-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The timer callback fills this with the dialog's prompt text so a test can assert on it
        /// afterwards.
        /// </summary>
        private String prompt;
        // A file of the user's own in a "temp" folder of their Documents.
        private readonly String userFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "temp", Guid.NewGuid().ToString("N") + ".txt");

        public ClassPDFSignerTests()
        {
            // The folder must exist before MakePdf and MakeImage write into it.
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The folder is deleted recursively, taking every input and output with it.
            Directory.Delete(dir, true);
            File.Delete(userFile);
        }

        /// <summary>
        /// Writes a PDF with the given number of pages, each reading "Page n". A non-null password
        /// becomes both the user and the owner password, with 128-bit standard encryption that
        /// allows printing.
        /// </summary>
        private String MakePdf(String name, int pages, String password)
        {
            String path = Path.Combine(dir, name);
            Document document = new Document();
            PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
            if (password != null)
                writer.SetEncryption(Encoding.ASCII.GetBytes(password), Encoding.ASCII.GetBytes(password), PdfWriter.ALLOW_PRINTING, PdfWriter.STANDARD_ENCRYPTION_128);
            document.Open();
            // iText ignores NewPage on a page that is still empty, so the first call adds no blank
            // page. A request for 3 pages gives 3, as the first test asserts.
            for (int p = 1; p <= pages; p++)
            {
                document.NewPage();
                document.Add(new Paragraph("Page " + p));
            }
            document.Close();
            return path;
        }

        /// <summary>
        /// Builds a signer over a fresh input of the given page count. The same .pfx is loaded
        /// twice, once as the PFX certificate and once as an X509Certificate2 for the token path,
        /// so both paths sign with one identity. The visible box is 200 by 80 points.
        /// </summary>
        private ClassPDFSigner Signer(int pages, ClassParameters.SigOnPage mode, String customize)
        {
            return new ClassPDFSigner
            {
                OpenAs = MakePdf("in.pdf", pages, null),
                SaveAs = Path.Combine(dir, "out.pdf"),
                PFXCertificate = new PDFStamp.PFXCertificate.Certificate("data/asha.pfx", "secret"),
                TokenCertificate = new PDFStamp.TokenCertificate.Certificate(new X509Certificate2("data/asha.pfx", "secret")),
                MetaData = new ClassMetaData(),
                PInfo = new ClassParameters { sigOnPage = mode, sigOnPageCustomizeNo = customize, isVisibleSign = true, rectangle = new Rectangle(36, 36, 236, 116) }
            };
        }

        private String MakeImage()
        {
            String image = Path.Combine(dir, "seal.png");
            // A blank 40×40 bitmap is enough for an image to be drawn. The bitmap is disposed once
            // the PNG is written.
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(40, 40))
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            return image;
        }

        private void WriteUserFile()
        {
            // Documents may have no "temp" folder yet, so it is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(userFile));
            File.WriteAllText(userFile, "mine");
        }

        // The content of every stream that draws an image and text: each image is drawn outside the text block.
        private static void AssertImagesOutsideText(PdfReader reader)
        {
            int layers = 0;
            // Object 0 heads the PDF free list, so the scan starts at 1.
            for (int i = 1; i < reader.XrefSize; i++)
            {
                PrStream stream = reader.GetPdfObject(i) as PrStream;
                // Objects that are not streams become "", which contains neither marker and is
                // skipped.
                String content = stream == null ? "" : Encoding.ASCII.GetString(PdfReader.GetStreamBytes(stream));
                if (content.Contains("BT") && content.Contains(" Do"))
                {
                    // The last text end must come before the first image draw. For example "BT..ET
                    // q /Im0 Do Q" passes, while "q /Im0 Do Q BT..ET" fails and prints the stream.
                    Assert.True(content.LastIndexOf("ET") < content.IndexOf(" Do"), content);
                    layers++;
                }
            }
            // At least one stream must draw both text and an image, or the check would pass on an
            // empty signature.
            Assert.NotEqual(0, layers);
        }

        // The pages that carry a signature, each checked to verify.
        private static String SignedPages(PdfReader reader)
        {
            AcroFields fields = reader.AcroFields;
            List<int> pages = new List<int>();
            // VerifySignature is called on each name, so an output with no signatures returns ""
            // and matches no expected list.
            foreach (String name in fields.GetSignatureNames())
            {
                PdfPkcs7 signature = fields.VerifySignature(name);
                Assert.True(signature.Verify());
                Assert.Contains("Asha Rao", signature.SigningCertificate.SubjectDN.ToString());
                // GetFieldPositions returns groups of five numbers: the page first, then the
                // corners. Index 0 is the page of the field's first widget.
                pages.Add((int)fields.GetFieldPositions(name)[0]);
            }
            // Pages are sorted and joined, so signatures on pages 3 and 1 read "1,3" whatever the
            // field order.
            pages.Sort();
            return String.Join(",", pages);
        }

        // Answers the next FormPassword with the password, or cancels it when the password is null.
        private void AnswerPasswordDialog(String password)
        {
            // A WinForms timer ticks on the UI thread's message loop, so it still fires while the
            // modal dialog's ShowDialog is pumping messages. It polls every 100 ms.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is FormPassword dialog)
                    {
                        // The timer stops at the first match, so each call answers exactly one
                        // dialog.
                        timer.Stop();
                        prompt = dialog.label2.Text;
                        dialog.Password.Text = password ?? "";
                        // Setting DialogResult on a modal form closes it and returns that result
                        // to ShowDialog.
                        dialog.DialogResult = password == null ? DialogResult.Cancel : DialogResult.OK;
                        return;
                    }
                }
            };
            timer.Start();
        }

        [Fact]
        public void PasswordIsRemovedFromEveryPage()
        {
            String save = Path.Combine(dir, "open.pdf");
            ClassPDFSigner signer = new ClassPDFSigner { OpenPassword = "open123" };

            // The open password is given up front and is right, so no dialog should appear.
            Assert.True(signer.SaveAsPasswordRemove(MakePdf("locked.pdf", 3, "open123"), save));

            PdfReader reader = new PdfReader(save);
            Assert.Equal(3, reader.NumberOfPages);
            Assert.False(reader.IsEncrypted());
        }

        [Fact]
        public void AWrongOrMissingPasswordIsAskedFor()
        {
            String locked = MakePdf("locked.pdf", 2, "open123"), save = Path.Combine(dir, "open.pdf");

            // The timer is started before the call that blocks, so it is already running when the
            // dialog opens.
            AnswerPasswordDialog("open123");
            // The wrong preset password must lead to the dialog. The correct password typed there
            // lets the removal finish.
            Assert.True(new ClassPDFSigner { OpenPassword = "wrong" }.SaveAsPasswordRemove(locked, save));
            Assert.Equal("'locked.pdf' is protected. Please enter a document open password.", prompt);
            Assert.Equal(2, new PdfReader(save).NumberOfPages);

            AnswerPasswordDialog(null);
            // With no password at all, the canceled dialog must surface as an exception.
            // Assert.Throws matches the exact type Exception, not a subclass, and the message ends
            // in "\r\n".
            Exception canceled = Assert.Throws<Exception>(() => new ClassPDFSigner().SaveAsPasswordRemove(locked, save));
            Assert.Equal("The operation was canceled by the user.\r\n", canceled.Message);
        }

        [Theory]
        [InlineData(ClassParameters.SigOnPage.First, "", "1")]
        [InlineData(ClassParameters.SigOnPage.Last, "", "4")]
        [InlineData(ClassParameters.SigOnPage.Both, "", "1,4")]
        [InlineData(ClassParameters.SigOnPage.All, "", "1,2,3,4")]
        [InlineData(ClassParameters.SigOnPage.Customize, "3", "3")]
        [InlineData(ClassParameters.SigOnPage.Customize, "9", "4")]
        [InlineData(ClassParameters.SigOnPage.Customize, "1,3-4", "1,3,4")]
        public void PfxSignaturesStandOnThePagesOfTheMode(ClassParameters.SigOnPage mode, String customize, String pages)
        {
            // Each case signs a 4-page file and compares the sorted signed pages with the expected
            // list.
            ClassPDFSigner signer = Signer(4, mode, customize);

            Assert.True(signer.SignPFXStart());

            Assert.Equal(pages, SignedPages(new PdfReader(signer.SaveAs)));
        }

        [Fact]
        public void AVisiblePfxSignatureWithEveryDetailImageAndMetadata()
        {
            String image = MakeImage();
            ClassPDFSigner signer = Signer(2, ClassParameters.SigOnPage.Last, "");
            signer.PInfo.Reason = "Approved";
            signer.PInfo.Location = "Pune";
            signer.PInfo.Contact = "asha.rao@example.com";
            signer.PInfo.SignatureHeading = "Signed by";
            signer.PInfo.ImagePath = image;
            signer.PInfo._distName = "Helvetica|6";
            // Every detail is shown, so the drawn text covers name, serial, date, time, reason,
            // location, contact and distinguished name together.
            signer.PInfo.isVisibleCertificateName = signer.PInfo.isVisibleSerialNo = signer.PInfo.isVisibleDate = signer.PInfo.isVisibleTime = true;
            signer.PInfo.isVisibleReason = signer.PInfo.isVisibleLocation = signer.PInfo.isVisibleContact = signer.PInfo.isVisibleDistinguishedName = true;
            signer.PInfo.isVisibleBackImage = true;
            signer.PInfo.ImageAlign = ClassParameters.imgAlign.Center;
            signer.MetaData.Title = "Return";
            signer.MetaData.Author = "Asha Rao";

            Assert.True(signer.SignPFXStart());

            PdfReader reader = new PdfReader(signer.SaveAs);
            Assert.Equal("2", SignedPages(reader));
            String name = reader.AcroFields.GetSignatureNames()[0];
            // Page 2 is the last page, and the corners come back exactly as given to Signer.
            Assert.Equal(new float[] { 2, 36, 36, 236, 116 }, reader.AcroFields.GetFieldPositions(name));
            Assert.Equal("Approved", reader.AcroFields.VerifySignature(name).Reason);
            Assert.Equal("Return", reader.Info["Title"]);
            Assert.Equal("Asha Rao", reader.Info["Author"]);
            // The title must appear in both the Info dictionary and the XMP stream, which are the
            // two forms ClassMetaData produces.
            Assert.Contains("Return", Encoding.UTF8.GetString(reader.Metadata));
        }

        [Fact]
        public void ASavePasswordProtectsTheSignedResult()
        {
            ClassPDFSigner signer = Signer(2, ClassParameters.SigOnPage.Both, "");
            signer.SavePassword = "save456";
            WriteUserFile();

            Assert.True(signer.SignPFXStart());

            Assert.True(File.Exists(userFile));
            // Without a password the output cannot be opened. With the user password both pages'
            // signatures still verify.
            Assert.Throws<BadPasswordException>(() => new PdfReader(signer.SaveAs));
            Assert.Equal("1,2", SignedPages(new PdfReader(signer.SaveAs, Encoding.ASCII.GetBytes("save456"))));
        }

        [Fact]
        public void TokenSignaturesAreMadeThroughSignMsg()
        {
            // Customize "1,3" on 3 pages leaves the middle page unsigned, which tells the list
            // apart from Both or All.
            ClassPDFSigner signer = Signer(3, ClassParameters.SigOnPage.Customize, "1,3");
            signer.PInfo.isVisibleCertificateName = signer.PInfo.isVisibleSerialNo = signer.PInfo.isVisibleDistinguishedName = true;
            signer.PInfo.isVisibleBackImage = true;
            signer.PInfo.ImagePath = MakeImage();
            signer.PInfo.ImageAlign = ClassParameters.imgAlign.Right;
            WriteUserFile();

            Assert.True(signer.SignTokenStart());

            Assert.True(File.Exists(userFile));
            Assert.Equal("1,3", SignedPages(new PdfReader(signer.SaveAs)));
            // The right-aligned seal and the detail text must be drawn in separate blocks, with
            // the image after the text.
            AssertImagesOutsideText(new PdfReader(signer.SaveAs));
        }

        [Fact]
        public void AMailWithoutAccountRecipientOrSubjectIsNotSent()
        {
            ClassPDFSigner signer = new ClassPDFSigner();

            // Each call breaks exactly one rule: an empty sender, a blank recipient, or an empty
            // subject. The expected text names that rule.
            Assert.Equal("You do not have account configured for sending e-mail.", signer.SendEMail("", "127.0.0.1", "pw", "25", "to@example.in", "Subject", "Body", "", true));
            Assert.Equal("The message could not be sent.\nYou must specify recipient for the message.", signer.SendEMail("from@example.in", "127.0.0.1", "pw", "25", " ", "Subject", "Body", "", true));
            Assert.Equal("This message has no subject.", signer.SendEMail("from@example.in", "127.0.0.1", "pw", "25", "to@example.in", "", "Body", "", true));
        }

        [Fact]
        public void AMailWithItsAttachmentIsSentByStartTls()
        {
            String attachment = MakePdf("return.pdf", 1, null);
            using (SmtpServer server = new SmtpServer(dir, "from@example.in", "mailpw"))
            {
                // Two comma-separated recipients and an HTML body are sent with StartTLS, and the
                // server's reply must be the success text.
                Assert.Equal("Send Successfully", new ClassPDFSigner().SendEMail("from@example.in", "127.0.0.1", "mailpw", server.Port.ToString(), "to@example.in,cc@example.in", "Signed return", "<b>Attached</b>", attachment, true));

                // The server stores each received mail as a file in Maildir's "new" folder, and
                // the first one is read back.
                MimeKit.MimeMessage mail = MimeKit.MimeMessage.Load(Directory.GetFiles(Path.Combine(server.Maildir, "new"))[0]);
                Assert.Equal("Signed return", mail.Subject);
                Assert.Equal(2, mail.To.Count);
                MimeKit.MimePart part = (MimeKit.MimePart)System.Linq.Enumerable.Single(mail.Attachments);
                Assert.Equal("return.pdf", part.FileName);
                MemoryStream content = new MemoryStream();
                part.Content.DecodeTo(content);
                // The decoded attachment must match the source PDF byte for byte.
                Assert.Equal(File.ReadAllBytes(attachment), content.ToArray());

                // No attachments at all.
                Assert.Equal("Send Successfully", new ClassPDFSigner().SendEMail("from@example.in", "127.0.0.1", "mailpw", server.Port.ToString(), "to@example.in", "Note", "Body", "", true));
                // An empty attachment path still sends, giving a second stored mail.
                Assert.Equal(2, Directory.GetFiles(Path.Combine(server.Maildir, "new")).Length);
            }
        }

        [Fact]
        public void TheServersRefusalIsGivenBack()
        {
            String attachment = MakePdf("return.pdf", 1, null);
            using (SmtpServer server = new SmtpServer(dir, "from@example.in", "mailpw"))
            {
                // Only the password is wrong, so the server rejects the login.
                String answer = new ClassPDFSigner().SendEMail("from@example.in", "127.0.0.1", "wrong", server.Port.ToString(), "to@example.in", "Signed return", "Body", attachment, true);

                // The server's own error text must reach the caller in the returned string.
                Assert.Contains("Authentication credentials invalid", answer);
            }
        }
    }
}
