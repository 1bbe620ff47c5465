using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;

namespace PDFStamp.TokenCertificate
{
    // The token's certificate. On Windows Card is the token's certificate from the user's store, and its key stays on the
    // device; any X509Certificate2 whose private key signs serves the same way.
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Certificate
    {
        public X509Certificate2 Card;

        public Org.BouncyCastle.X509.X509Certificate[] Chain;

        public Certificate(X509Certificate2 Card)
        {
            this.Card = Card;
            Chain = new Org.BouncyCastle.X509.X509Certificate[] { DotNetUtilities.FromX509Certificate(Card) };
        }

        [ComVisible(true)]
        public String GetFieldValue(String Name)
        {
            return PDFStamp.PFXCertificate.Certificate.GetFieldValue(Chain[0], Name);
        }

        // The encoded PKCS#7 SignedData of the hash, signed with the card's key; null when signing fails.
        [ComVisible(true)]
        public byte[] SignMsg(byte[] Hash, X509Certificate2 Card, Boolean Detached)
        {
            try
            {
                SignedCms signedCms = new SignedCms(new ContentInfo(Hash), Detached);
                signedCms.ComputeSignature(new CmsSigner(Card));
                return signedCms.Encode();
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
