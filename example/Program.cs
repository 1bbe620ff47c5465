/*
 * Command-line example that drives both libraries. The first argument picks the command, and the
 * argument count must match it exactly. "cert" prints the details read from a .pfx file; "imap"
 * logs in and lists folders and INBOX subjects; "sign" signs a PDF with a .pfx and draws a visible
 * signature. Main returns 0 after a command runs, 1 when the IMAP login is refused, and 2 with a
 * usage line for anything else.
 */
using System;
using OpenPop.EVDAZA;
using OpenPop.iMap;
using PDFStamp;

namespace Example
{
    // A caller of both libraries: cert, imap and sign (see Usage below)
    class Program
    {
        static int Main(String[] args)
        {
            // The command and count are checked together, so "cert" with a missing password falls
            // through to the usage line.
            if (args.Length == 3 && args[0] == "cert")
            {
                X509Certificates certificate = new X509Certificates();
                // The certificate's fields are read only after this call, which loads the file
                // with its password.
                certificate.GetX509Certificates(args[1], args[2]);
                Console.WriteLine("Name: " + certificate.CertificateName);
                Console.WriteLine("E-mail: " + certificate.EmailID);
                Console.WriteLine("City: " + certificate.City + ", " + certificate.State + ", " + certificate.Country);
                Console.WriteLine("Status: " + certificate.Status);
                Console.WriteLine("Certifying authority: " + certificate.CertifyAuthority);
                Console.WriteLine("Valid: " + certificate.ValidFrom + " to " + certificate.ValidTo);
                Console.WriteLine("Serial: " + certificate.SerialNo);
                return 0;
            }
            if (args.Length == 5 && args[0] == "imap")
            {
                ClsImap imap = new ClsImap();
                // The connection is made without SSL. Authenticate runs only when Connect
                // succeeds, and a port that is not a number throws a FormatException before either
                // call.
                if (!imap.Connect(args[1], Convert.ToInt32(args[2]), false) || !imap.Authenticate(args[3], args[4]))
                {
                    Console.WriteLine("Login refused.");
                    return 1;
                }
                Console.WriteLine("Folders: " + String.Join(", ", imap.GetFolderss()));
                // The count is taken from INBOX, and each index from 0 to count minus 1 is passed
                // to GetMessageHeaders.
                int count = imap.GetMessages("INBOX").Count;
                for (int i = 0; i < count; i++)
                    Console.WriteLine(imap.GetMessageHeaders(i).Subject);
                imap.Disconnect();
                return 0;
            }
            if (args.Length == 5 && args[0] == "sign")
            {
                ClassPDFSigner signer = new ClassPDFSigner();
                signer.OpenAs = args[1];
                signer.SaveAs = args[2];
                signer.PFXCertificate = new PDFStamp.PFXCertificate.Certificate(args[3], args[4]);
                // Metadata and parameters are given fresh objects, so the Info entries are empty
                // strings and every flag not set below is false.
                signer.MetaData = new PDFStamp.MetaData.ClassMetaData();
                signer.PInfo = new PDFStamp.Parameters.ClassParameters();
                // The chained assignment turns on the signature, the certificate name and the date
                // together.
                signer.PInfo.isVisibleSign = signer.PInfo.isVisibleCertificateName = signer.PInfo.isVisibleDate = true;
                signer.PInfo.SignatureHeading = "Digitally signed by";
                // The box runs from 36,36 to 266,96 points: 230 wide and 60 high, set half an inch
                // (36 points) in from the bottom-left corner of the page.
                signer.PInfo.rectangle = new iTextSharp.text.Rectangle(36, 36, 266, 96);
                Console.WriteLine(signer.SignPFXStart() ? "Signed: " + args[2] : "Not signed.");
                return 0;
            }
            Console.WriteLine("Usage: cert <file.pfx> <password> | imap <host> <port> <user> <password> | sign <in.pdf> <out.pdf> <file.pfx> <password>");
            return 2;
        }
    }
}
