/*
 * Loads a PKCS#12 (.pfx) file with BouncyCastle and keeps the private key and certificate chain of
 * its first key entry. GetFieldValue reads a subject attribute from Chain[0]. The token
 * Certificate calls the static overload, so both certificate kinds name fields the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;

namespace PDFStamp.PFXCertificate
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Certificate
    {
        public AsymmetricKeyParameter PrivateKey;

        public Org.BouncyCastle.X509.X509Certificate[] Chain;

        public Certificate(String FileName, String Password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();

            // The file is opened read-only and closed as soon as Load returns; the password must
            // match the one the file was exported with.
            using (FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                store.Load(stream, Password.ToCharArray());

            // Only the first alias that holds a key is used. If the file has none, PrivateKey and
            // Chain stay null, and GetFieldValue will then fail on Chain[0].
            foreach (String alias in store.Aliases)
            {
                if (store.IsKeyEntry(alias))
                {
                    PrivateKey = store.GetKey(alias).Key;
                    X509CertificateEntry[] entries = store.GetCertificateChain(alias);
                    // The chain is copied in the order the store returns it, and Chain[0] is read
                    // as the signer's certificate.
                    Chain = new Org.BouncyCastle.X509.X509Certificate[entries.Length];

                    for (int c = 0; c < entries.Length; c++)
                        Chain[c] = entries[c].Certificate;

                    break;
                }
            }
        }

        // A field of the signer's subject as Windows names it: CN, SERIALNUMBER, C, S, L, O, OU; null when absent.
        [ComVisible(true)]
        public String GetFieldValue(String Name)
        {
            return GetFieldValue(Chain[0], Name);
        }

        internal static String GetFieldValue(Org.BouncyCastle.X509.X509Certificate certificate, String Name)
        {
            // "S" is special-cased to the state attribute; every other name is lower-cased and
            // looked up in DefaultLookup. For example "CN" becomes "cn", and "s" or "S" becomes
            // ST.
            DerObjectIdentifier oid = Name.ToUpper() == "S" ? X509Name.ST : X509Name.DefaultLookup[Name.ToLower()];
            IList<String> values = certificate.SubjectDN.GetValueList(oid);

            // A subject may repeat an attribute; only the first value is returned.
            return values.Count > 0 ? values[0] : null;
        }
    }
}
