// Stand-in for the X509 part of Microsoft WSE (Microsoft.Web.Services.Security.X509), which no
// registry serves: only what OpenPop's X509Certificates calls, handed on to System's X509Store.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Services.Security.X509
{
    public class X509CertificateStore
    {
        public enum StoreProvider
        {
            System
        }

        public enum StoreLocation
        {
            CurrentUser = System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
        }

        private readonly System.Security.Cryptography.X509Certificates.X509Store store;

        public X509CertificateStore(StoreProvider provider, StoreLocation location, String storeName)
        {
            store = new System.Security.Cryptography.X509Certificates.X509Store(storeName, (System.Security.Cryptography.X509Certificates.StoreLocation)location);
        }

        public X509CertificateCollection Certificates
        {
            get;
            private set;
        }

        public void OpenRead()
        {
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            Certificates = new X509CertificateCollection();
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in store.Certificates)
                Certificates.Add(new X509Certificate(certificate.RawData));
            store.Close();
        }
    }

    public class X509CertificateCollection : List<X509Certificate>
    {
    }

    public class X509Certificate : System.Security.Cryptography.X509Certificates.X509Certificate
    {
        public X509Certificate(byte[] data) : base(data)
        {
        }

        // Mono writes the postal code as "OID.2.5.4.17=" where Windows, and the callers' parsers, write "PostalCode=".
        public new String Subject
        {
            get { return base.Subject.Replace("OID.2.5.4.17=", "PostalCode="); }
        }

        public new String Issuer
        {
            get { return base.Issuer.Replace("OID.2.5.4.17=", "PostalCode="); }
        }
    }
}
