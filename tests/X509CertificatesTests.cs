/*
 * Tests X509Certificates against four pfx certificates that are placed in the current user's MY
 * store before each test and removed after it. The culture is switched to en-US meanwhile, so
 * validity dates read in US order. The tests cover reading a pfx file, parsing subject strings in
 * two layouts, and the store read both as a string table and as detail objects with a total. Test
 * parallelization is off for the whole assembly, so these store and culture changes do not run
 * alongside other tests.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using OpenPop.EVDAZA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // Adds the test certificates to Mono's CurrentUser "MY" store and removes them afterwards; dates read as in the US
    // ("M/d/yyyy h:mm:ss tt"), where ravi's and kiran's from 5 March 2026 to 7 June 2028 have a one-digit month and day.
    public class X509CertificatesTests : IDisposable
    {
        /// <summary>
        /// The pfx files are loaded during field initialisation, before the store is opened;
        /// Dispose removes these same objects.
        /// </summary>
        private readonly X509Certificate2[] added = { new X509Certificate2("data/asha.pfx", "secret"), new X509Certificate2("data/meera.pfx", "secret"), new X509Certificate2("data/ravi.pfx", "secret"), new X509Certificate2("data/kiran.pfx", "secret") };
        /// <summary>
        /// Initialisers run in order before the constructor body, so this count is taken before the
        /// four certificates are added.
        /// </summary>
        private readonly int before = StoreCount();
        /// <summary>
        /// Captured before the constructor switches the culture, and restored in Dispose.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public X509CertificatesTests()
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            using (X509Store store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.AddRange(new X509Certificate2Collection(added));
            }
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            using (X509Store store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(new X509Certificate2Collection(added));
            }
        }

        private static int StoreCount()
        {
            X509Certificates certificates = new X509Certificates();
            certificates.GetX509Certificates("");
            return certificates.TotalCertificates;
        }

        [Fact]
        public void PfxDetailsAreReadAndASecondLoadBlanksThem()
        {
            X509Certificates certificates = new X509Certificates();
            // A path and a password load one pfx file and fill the properties from it.
            certificates.GetX509Certificates("data/asha.pfx", "secret");

            Assert.Equal("Asha Rao", certificates.CertificateName);
            Assert.Equal("asha.rao@example.com", certificates.EmailID);
            Assert.Equal("Pune", certificates.City);
            Assert.Equal("Maharashtra", certificates.State);
            // Status and RegistryAuthority are the subject's second and third OU= values, and C=IN
            // is reported as India.
            Assert.Equal("Individual", certificates.Status);
            Assert.Equal("Registration Authority Pune", certificates.RegistryAuthority);
            // Read from the pfx file, CertifyAuthority is the CA name; the store read of this same
            // certificate gives its subject's O= value instead.
            Assert.Equal("Test CA 2026", certificates.CertifyAuthority);
            Assert.Equal("India", certificates.Country);
            Assert.Equal("11/12/2026", certificates.ValidFrom);
            Assert.Equal("12/20/2028", certificates.ValidTo);
            Assert.Equal("1004", certificates.SerialNo);

            // No SERIALNUMBER=, no OU= in subject or issuer: those fields come back empty.
            certificates.GetX509Certificates("data/ravi.pfx", "secret");
            Assert.Equal("", certificates.CertificateName);
            Assert.Equal("ravi@example.com", certificates.EmailID);
            Assert.Equal("Mumbai", certificates.City);
            Assert.Equal("", certificates.State);
            Assert.Equal("", certificates.Status);
            Assert.Equal("", certificates.RegistryAuthority);
            Assert.Equal("", certificates.CertifyAuthority);
            Assert.Equal("3/5/2026", certificates.ValidFrom);
            Assert.Equal("6/7/2028", certificates.ValidTo);
        }

        [Fact]
        public void SubjectDetailsOfBothLayoutsAreParsed()
        {
            X509Certificates certificates = new X509Certificates();
            certificates.LoadX509CertificateDetail("CN=Asha Rao, SERIALNUMBER=4F1C9A27B3D5, E=asha.rao@example.com, L=Pune, S=Maharashtra, OU=Class 3, OU=Individual, OU=Registration Authority Pune, O=Personal, C=IN");
            Assert.Equal("Asha Rao", certificates.CertificateName);
            Assert.Equal("asha.rao@example.com", certificates.EmailID);
            Assert.Equal("Individual", certificates.Status);
            Assert.Equal("Registration Authority Pune", certificates.RegistryAuthority);
            Assert.Equal("Personal", certificates.CertifyAuthority);
            Assert.Equal("India", certificates.Country);

            // Reusing the object shows every field being reset. Without OU=, the O= value moves to
            // Status and PostalCode gives PinCode. A country other than IN leaves Country empty,
            // and the missing E= clears EmailID.
            certificates.LoadX509CertificateDetail("CN=Meera Iyer, SERIALNUMBER=77AB20C4E9F1, S=Karnataka, PostalCode=560001, O=Personal, C=US");
            Assert.Equal("Meera Iyer", certificates.CertificateName);
            Assert.Equal("Karnataka", certificates.State);
            Assert.Equal("560001", certificates.PinCode);
            Assert.Equal("Personal", certificates.Status);
            Assert.Equal("", certificates.Country);
            Assert.Equal("", certificates.EmailID);

            // The address first, and only two OU= entries: the OU= fields and what follows them stay blank.
            certificates = new X509Certificates();
            certificates.LoadX509CertificateDetail("E=ravi@example.com, L=Mumbai, S=Maharashtra, OU=Class 3, OU=Individual, O=Example Traders, C=IN");
            Assert.Equal("ravi@example.com", certificates.EmailID);
            Assert.Equal("Mumbai", certificates.City);
            Assert.Equal("Maharashtra", certificates.State);
            Assert.Equal("", certificates.Status);
            Assert.Equal("", certificates.Country);
        }

        [Fact]
        public void StoreTableHasARowForEachCertificateWithASerialNumber()
        {
            // With no arguments, each row holds name, subject, valid from, valid to, certifying
            // authority and serial number. A certificate without SERIALNUMBER= gets no row.
            string[,] rows = new X509Certificates().GetX509Certificates();
            var names = Enumerable.Range(0, rows.GetLength(0)).Select(r => rows[r, 0]).ToList();

            Assert.DoesNotContain("Ravi Kumar", names);
            int meera = names.IndexOf("Meera Iyer");
            Assert.Equal("CN=Meera Iyer, SERIALNUMBER=77AB20C4E9F1, S=Karnataka, PostalCode=560001, O=Personal, C=IN", rows[meera, 1]);
            Assert.Equal("11/12/2026", rows[meera, 2]);
            Assert.Equal("12/20/2028", rows[meera, 3]);
            Assert.Equal("Test CA 2026", rows[meera, 4]);
            Assert.Equal("1002", rows[meera, 5]);
            Assert.Contains("Asha Rao", names);
            int kiran = names.IndexOf("Kiran Shah");
            // The self-signed certificate's issuer has no OU=, so its certifying authority column
            // is empty.
            Assert.Equal(new[] { "3/5/2026", "6/7/2028", "" }, new[] { rows[kiran, 2], rows[kiran, 3], rows[kiran, 4] });
        }

        [Fact]
        public void StoreDetailsAreParsedAndCounted()
        {
            X509Certificates certificates = new X509Certificates();
            // Returns one detail object per store entry; the array can hold nulls, which the
            // lookups below skip.
            X509CertificateDetail[] details = certificates.GetX509Certificates("");

            // Four certificates were added, but the total is expected to grow by only three: the
            // one without SERIALNUMBER= is not counted.
            Assert.Equal(before + 3, certificates.TotalCertificates);
            X509CertificateDetail meera = details.Single(d => d != null && d.CertificateName == "Meera Iyer");
            Assert.Equal("Karnataka", meera.State);
            Assert.Equal("560001", meera.PinCode);
            Assert.Equal("Personal", meera.Status);
            Assert.Equal("India", meera.Country);
            Assert.Equal("Test CA 2026", meera.CertifyAuthority);
            Assert.Equal("Test CA 2026", meera.IssuerName);
            X509CertificateDetail asha = details.Single(d => d != null && d.CertificateName == "Asha Rao");
            Assert.Equal("Individual", asha.Status);
            // This subject has OU= entries, so its certifying authority is its own O= value. For
            // the subject without OU=, it matches the issuer.
            Assert.Equal("Personal", asha.CertifyAuthority);
            Assert.Equal("1004", asha.SerialNo);
            // Self-signed: the issuer has no OU=, so no certifying authority.
            X509CertificateDetail kiran = details.Single(d => d != null && d.CertificateName == "Kiran Shah");
            Assert.Equal("", kiran.CertifyAuthority);
            Assert.Equal("600001", kiran.PinCode);
            Assert.Equal("3/5/2026", kiran.ValidFrom);
        }
    }
}
