/*
 * Reads X.509 certificates and turns their subject and issuer strings into plain text fields for
 * COM callers. It reads either one certificate from a password-protected file or those in the
 * current user's "MY" store whose subject holds "SERIALNUMBER=". The file path loads the
 * certificate into the x509Cer field and fills the public properties. The store paths return
 * either a string grid or an array of X509CertificateDetail entries. Subject parsing cuts out the
 * text between fixed markers such as "CN=", "E=", "OU=" and "PostalCode=", and picks one of two
 * layouts by whether "E=" appears.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.Services.Security.X509;

namespace OpenPop.EVDAZA
{
    /// <summary>
    /// ComVisible with an AutoDual class interface exposes the public members to COM clients
    /// through a dual interface generated from this class.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class X509Certificates
    {
        /// <summary>
        /// Set only by GetX509Certificates(filename, password); LoadX509CertificateDetail reads it
        /// when it is given an empty string, so that call has to come first.
        /// </summary>
        System.Security.Cryptography.X509Certificates.X509Certificate x509Cer;

        /// <summary>
        /// Written only by the store overload that returns X509CertificateDetail entries, where it
        /// counts the filled entries; BlankProperties resets it to 0.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public int TotalCertificates
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string CertificateName
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Subject
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string ValidFrom
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string ValidTo
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string RegistryAuthority
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string CertifyAuthority
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string City
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string State
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string SerialNo
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string EmailID
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string IssuerName
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Status
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string PinCode
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Country
        {
            get;
            set;
        }

        /// <summary>
        /// Blanking here means COM clients read "" rather than null from any property before a
        /// certificate is loaded.
        /// </summary>
        public X509Certificates()
        {
            this.BlankProperties();
        }

        /// <summary>
        /// Loads one certificate from a file, resets every property, then fills them from the
        /// subject, the validity dates, the serial number and the issuer.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void GetX509Certificates(string filename, string password)
        {
            BlankProperties();
            // The certificate file is opened with the given password; a wrong password or
            // unreadable file makes this constructor throw before any property is filled.
            x509Cer = new System.Security.Cryptography.X509Certificates.X509Certificate(filename, password);
            // Subject parsing runs first because it may set CertifyAuthority, which the
            // issuer-based value below then replaces.
            this.LoadX509CertificateDetail(x509Cer.Subject);
            // Only the date part of the date string is kept, so the time part is dropped; a
            // string of 10 characters or fewer gives "".
            ValidTo = (x509Cer.GetExpirationDateString().Length > 10) ? DateTime.Parse(x509Cer.GetExpirationDateString()).ToShortDateString() : "";
            ValidFrom = (x509Cer.GetEffectiveDateString().Length > 10) ? DateTime.Parse(x509Cer.GetEffectiveDateString()).ToShortDateString() : "";
            SerialNo = x509Cer.GetSerialNumberString();
            // Takes the issuer text between the first "CN=" and the first "OU=", and turns any '='
            // left in it into a space; this overwrites the subject-derived CertifyAuthority.
            CertifyAuthority = GetSelectedString(x509Cer.Issuer, "CN=", "OU=").Replace('=', ' ').Trim();
        }

        /// <summary>
        /// Fills the name, address and status properties from a subject string. It does not blank
        /// them first, so when it is called on its own, fields that the chosen layout skips keep
        /// their earlier values.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public void LoadX509CertificateDetail(string strData)
        {
            // An empty strData takes the subject of the loaded certificate.
            Subject = (strData == "") ? x509Cer.Subject : strData;
            // "" when either marker is missing, since GetSelectedString only cuts when both are
            // found.
            CertificateName = GetSelectedString(Subject, "CN=", "SERIALNUMBER=");
            // A subject with "E=" anywhere, at its start too, is parsed by the layout with an address.
            if (Subject.IndexOf("E=") >= 0)
            {
                // Each field is the text from its marker up to the first occurrence of the next
                // marker, in the order E=, L=, S=, OU=.
                EmailID = GetSelectedString(Subject, "E=", "L=").Replace(',',' ').Trim();
                City = GetSelectedString(Subject, "L=", "S=").Replace(',', ' ').Trim();
                State = GetSelectedString(Subject, "S=", "OU=").Replace(',', ' ').Trim();
                // For "E=m, L=Town, S=St, OU=A, OU=B, OU=C, O=D, C=IN", the steps below give
                // Status "B", RegistryAuthority "C", CertifyAuthority "D" and Country "IN", which
                // becomes "India".
                int posStart = Subject.IndexOf("OU=");
                int posNext = Subject.IndexOf("OU=", posStart + 3);
                if (posNext > 0 && Subject.IndexOf("OU=", posNext + 3) > 0)
                {
                    // Status is the text between the second and third "OU=" markers; a subject
                    // with fewer than three "OU=" entries leaves it and the fields below blank.
                    Status = Subject.Substring(posNext + 3, Subject.IndexOf("OU=", posNext + 3) - (posNext + 3)).Replace(',', ' ').Trim();
                    // Moving past the second "OU=" and searching again finds the third one, which
                    // starts RegistryAuthority.
                    posStart = posNext + 3;
                    posNext = Subject.IndexOf("OU=", posStart);

                    // RegistryAuthority runs from the third "OU=" to the next "O=" after it; "O="
                    // never matches inside "OU=", because the letter after O there is U.
                    RegistryAuthority = Subject.Substring(posNext + 3, Subject.IndexOf("O=", posNext + 3) - (posNext + 3)).Replace(',', ' ').Trim();
                    posStart = posNext + 2;
                    posNext = Subject.IndexOf("O=", posStart);
                    // CertifyAuthority runs from that "O=" to the next "C=", and Country takes
                    // everything after that "C=".
                    CertifyAuthority = Subject.Substring(posNext + 2, Subject.IndexOf("C=", posNext + 2) - (posNext + 2)).Replace(',', ' ').Trim();
                    posStart = posNext + 2;
                    posNext = Subject.IndexOf("C=", posStart);
                    Country = Subject.Substring(posNext + 2, Subject.Length - (posNext + 2)).Replace(',', ' ').Trim();
                    // Only the code "IN" maps to a name; any other country text becomes "Don't
                    // Know" in this layout.
                    Country = (Country == "IN") ? "India" : "Don't Know";
                }
            }
            else
            {
                // This layout needs "S=", "PostalCode=", "O=" and "C=" in that order; a missing
                // marker gives an IndexOf of -1 and the Substring call throws. For example, "S=St,
                // PostalCode=100, O=Org, C=IN" gives State "St", PinCode "100", Status "Org" and
                // Country "India".
                State = Subject.Substring(Subject.IndexOf("S=") + 2, Subject.IndexOf("PostalCode=") - (Subject.IndexOf("S=") + 2)).Replace(',', ' ').Trim();
                PinCode = Subject.Substring(Subject.IndexOf("PostalCode=") + 11, Subject.IndexOf("O=") - (Subject.IndexOf("PostalCode=") + 11)).Replace(',', ' ').Trim();
                Status = Subject.Substring(Subject.IndexOf("O=") + 2, Subject.IndexOf("C=") - (Subject.IndexOf("O=") + 2)).Replace(',', ' ').Trim();
                // Exactly two characters after the first "C=" are taken, and anything but "IN"
                // becomes "" here.
                Country = Subject.Substring(Subject.IndexOf("C=") + 2, 2);
                Country = (Country == "IN") ? "India" : "";
                EmailID = "";
            }
            
        }

        /// <summary>
        /// Returns the text between the first fromString and the first TooString, with commas
        /// turned to spaces and the result trimmed. For "CN=Test, OU=Unit" with "CN=" and "OU=",
        /// the cut starts at index 3 with length 9 - 3 = 6, so "Test, " becomes "Test".
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        private string GetSelectedString(string strData, string fromString, string TooString)
        {
            string strReturn = "";

            // An all-blank strData returns "".
            if ((strData.Trim() != "") && (strData.Trim().Length > 0))
            {
                // Only cut when both markers are present; otherwise "" is returned.
                if (strData.IndexOf(fromString) >= 0 && strData.IndexOf(TooString) >= 0)
                {
                    // Only first occurrences are used. If TooString first appears before the end
                    // of fromString, the length is negative and Substring throws.
                    strReturn = strData.Substring(strData.IndexOf(fromString) + fromString.Length,
                        strData.IndexOf(TooString) - (strData.IndexOf(fromString) + fromString.Length)).Replace(',', ' ').Trim();
                }
            }
            return strReturn;
        }

        /// <summary>
        /// Opens the current user's personal "MY" system store read-only and returns one row per
        /// matching certificate. The columns hold name, subject, valid-from, valid-to, issuer CN
        /// and serial number. TotalCertificates is not changed.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public string[,] GetX509Certificates()
        {
            string strStoreName = "MY";
            int totCertificates = 0;
            X509CertificateStore.StoreLocation storeLocation = X509CertificateStore.StoreLocation.CurrentUser;
            X509CertificateStore.StoreProvider storeProvider = X509CertificateStore.StoreProvider.System;
            X509CertificateStore x509Store;
            x509Store = new X509CertificateStore(storeProvider, storeLocation, strStoreName);
            x509Store.OpenRead();

            X509CertificateCollection x509Certificates = x509Store.Certificates;
            // Rows are sized to every certificate in the store, but matching ones are packed from
            // row 0, so rows past the last match stay null.
            string[,] strDetails = new string[x509Certificates.Count, 6];

            // This loop variable hides the x509Cer field, so reading the store never changes the
            // certificate loaded from a file.
            foreach (X509Certificate x509Cer in x509Certificates)
            {
                // Needs "SERIALNUMBER=" after position 0, so a subject that starts with that
                // marker is skipped.
                if (x509Cer.Subject.IndexOf("SERIALNUMBER=") > 0)
                {
                    strDetails[totCertificates, 0] = GetSelectedString(x509Cer.Subject, "CN=", "SERIALNUMBER=");
                    strDetails[totCertificates, 1] = x509Cer.Subject;
                    // Unlike the file loader, this takes the date part without a length check.
                    strDetails[totCertificates, 2] = DateTime.Parse(x509Cer.GetEffectiveDateString()).ToShortDateString();
                    strDetails[totCertificates, 3] = DateTime.Parse(x509Cer.GetExpirationDateString()).ToShortDateString();
                    strDetails[totCertificates, 4] = GetSelectedString(x509Cer.Issuer, "CN=", "OU=").Replace('=', ' ').Trim();
                    strDetails[totCertificates, 5] = x509Cer.GetSerialNumberString();
                    totCertificates += 1;
                }
            }
            return strDetails;
        }

        /// <summary>
        /// Reads the same store as the grid overload but parses each subject into an
        /// X509CertificateDetail with the two layouts used by LoadX509CertificateDetail, and sets
        /// TotalCertificates to the number of entries filled.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public X509CertificateDetail[] GetX509Certificates(string strData)
        {
            string strStoreName = "MY";
            int totCertificates = 0;
            X509CertificateStore.StoreLocation storeLocation = X509CertificateStore.StoreLocation.CurrentUser;
            X509CertificateStore.StoreProvider storeProvider = X509CertificateStore.StoreProvider.System;
            X509CertificateStore x509Store;
            x509Store = new X509CertificateStore(storeProvider, storeLocation, strStoreName);
            x509Store.OpenRead();

            X509CertificateCollection x509Certificates = x509Store.Certificates;
            X509CertificateDetail[] strDetails = new X509CertificateDetail[x509Certificates.Count];

            foreach (X509Certificate x509Cer in x509Certificates)
            {
                // The entry is created before the filter. A skipped certificate leaves an empty
                // entry in the current slot, which the next match replaces, so the slot at
                // TotalCertificates may hold an empty entry instead of null.
                strDetails[totCertificates] = new X509CertificateDetail();
                if (x509Cer.Subject.IndexOf("SERIALNUMBER=") > 0)
                {
                    strDetails[totCertificates].CertificateName = GetSelectedString(x509Cer.Subject, "CN=", "SERIALNUMBER=");
                    strDetails[totCertificates].Subject = x509Cer.Subject;
                    strDetails[totCertificates].CertificateName = GetSelectedString(x509Cer.Subject, "CN=", "SERIALNUMBER=");
                    // In the "E=" layout, CertifyAuthority comes from the subject's "O=" field and
                    // is set only when three "OU=" markers exist; the other layout takes it from
                    // the issuer.
                    if (x509Cer.Subject.IndexOf("E=") >= 0)
                    {
                        strDetails[totCertificates].EmailID = GetSelectedString(x509Cer.Subject, "E=", "L=");
                        strDetails[totCertificates].City = GetSelectedString(x509Cer.Subject, "L=", "S=");
                        strDetails[totCertificates].State = GetSelectedString(x509Cer.Subject, "S=", "OU=");
                        int posStart = x509Cer.Subject.IndexOf("OU=");
                        int posNext = x509Cer.Subject.IndexOf("OU=", posStart + 3);
                        if (posNext > 0 && x509Cer.Subject.IndexOf("OU=", posNext + 3) > 0)
                        {
                            strDetails[totCertificates].Status = x509Cer.Subject.Substring(posNext + 3, x509Cer.Subject.IndexOf("OU=", posNext + 3) - (posNext + 3)).Replace(',', ' ').Trim();
                            posStart = posNext + 3;
                            posNext = x509Cer.Subject.IndexOf("OU=", posStart);

                            strDetails[totCertificates].RegistryAuthority = x509Cer.Subject.Substring(posNext + 3, x509Cer.Subject.IndexOf("O=", posNext + 3) - (posNext + 3)).Replace(',', ' ').Trim();
                            posStart = posNext + 2;
                            posNext = x509Cer.Subject.IndexOf("O=", posStart);
                            strDetails[totCertificates].CertifyAuthority = x509Cer.Subject.Substring(posNext + 2, x509Cer.Subject.IndexOf("C=", posNext + 2) - (posNext + 2)).Replace(',', ' ').Trim();
                            posStart = posNext + 2;
                            posNext = x509Cer.Subject.IndexOf("C=", posStart);
                            strDetails[totCertificates].Country = x509Cer.Subject.Substring(posNext + 2, x509Cer.Subject.Length - (posNext + 2)).Replace(',', ' ').Trim();
                            strDetails[totCertificates].Country = (strDetails[totCertificates].Country == "IN") ? "India" : "Don't Know";
                        }
                    }
                    else
                    {
                        strDetails[totCertificates].State = x509Cer.Subject.Substring(x509Cer.Subject.IndexOf("S=") + 2, x509Cer.Subject.IndexOf("PostalCode=") - (x509Cer.Subject.IndexOf("S=") + 2)).Replace(',', ' ').Trim();
                        strDetails[totCertificates].PinCode = x509Cer.Subject.Substring(x509Cer.Subject.IndexOf("PostalCode=") + 11, x509Cer.Subject.IndexOf("O=") - (x509Cer.Subject.IndexOf("PostalCode=") + 11)).Replace(',', ' ').Trim();
                        strDetails[totCertificates].Status = x509Cer.Subject.Substring(x509Cer.Subject.IndexOf("O=") + 2, x509Cer.Subject.IndexOf("C=") - (x509Cer.Subject.IndexOf("O=") + 2)).Replace(',', ' ').Trim();
                        
                        strDetails[totCertificates].Country = x509Cer.Subject.Substring(x509Cer.Subject.IndexOf("C=") + 2, 2);
                        strDetails[totCertificates].Country = (strDetails[totCertificates].Country == "IN") ? "India" : "";
                        strDetails[totCertificates].EmailID = "";
                        // The issuer text between "CN=" and "OU=", "" when either is missing.
                        strDetails[totCertificates].CertifyAuthority = GetSelectedString(x509Cer.Issuer, "CN=", "OU=").Replace('=', ' ').Trim();
                    }

                    // Unlike the file loader, these dates are parsed without a length check.
                    strDetails[totCertificates].ValidFrom = DateTime.Parse(x509Cer.GetEffectiveDateString()).ToShortDateString();
                    strDetails[totCertificates].ValidTo = DateTime.Parse(x509Cer.GetExpirationDateString()).ToShortDateString();
                    // Same cut as CertifyAuthority in the other branch, but any '=' characters are
                    // kept here.
                    strDetails[totCertificates].IssuerName = GetSelectedString(x509Cer.Issuer, "CN=", "OU=");
                    strDetails[totCertificates].SerialNo = x509Cer.GetSerialNumberString();
                    totCertificates += 1;
                }
            }
            // Counts only the certificates that passed the "SERIALNUMBER=" check, which can be
            // fewer than the array length.
            TotalCertificates = totCertificates;
            return strDetails;
        }

        /// <summary>
        /// Sets TotalCertificates to 0 and every string property to "", so that fields a subject
        /// layout does not fill read as empty after a new file load.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        void BlankProperties()
        {
            TotalCertificates=0;
            Status = "";
            CertificateName = "";
            CertifyAuthority = "";
            RegistryAuthority = "";
            ValidFrom = "";
            ValidTo = "";
            Subject = "";
            IssuerName = "";
            City = "";
            State = "";
            SerialNo = "";
            PinCode = "";
            EmailID = "";
            Country = "";
        }

    }

    /// <summary>
    /// Holds one parsed store certificate; its fields mirror the string properties of
    /// X509Certificates, which the store overload fills per entry.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class X509CertificateDetail
    {
        [System.Runtime.InteropServices.ComVisible(true)]
        public string CertificateName
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Subject
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string ValidFrom
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string ValidTo
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string RegistryAuthority
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string CertifyAuthority
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string City
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string State
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string SerialNo
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string EmailID
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string IssuerName
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Status
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string PinCode
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string Country
        {
            get;
            set;
        }
        [System.Runtime.InteropServices.ComVisible(true)]
        public string CertificateType
        {
            get;
            set;
        }
    }
}
