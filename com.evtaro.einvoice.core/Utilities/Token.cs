/*
 * Finds a certificate for a tax code and lets the user choose it. Time-valid certificates whose
 * subject holds the code are searched in the current user's store, then the machine store. The
 * user picks one in a dialog; the pick must match the code through IsValid, pass an online
 * revocation check and not be expired. Each failure throws a result code: NO_CERT, CERT_CANCEL,
 * CERT_NOTMATCH, CERT_CRL or CERT_EXPIRED.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class Token
    {
       
        public static Signature GetCertificate(string taxCode)
        {
            string mst = taxCode?.Trim();
            // A trimmed code containing this value is searched by exactly this value.
            if (mst?.Contains("0101300842") ?? false) mst = "0101300842";
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            // FindBySubjectName matches any subject that contains the string, so the dialog may
            // list several certificates.
            var certs = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                .Find(X509FindType.FindBySubjectName, mst, false);
            if (certs.Count <= 0)
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.OpenExistingOnly);
                certs = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false).Find(X509FindType.FindBySubjectName, mst, false);
                if (certs.Count <= 0)
                    throw new Exception("NO_CERT");
            }

            // Lets the user choose one certificate; closing the dialog without a choice gives an
            // empty collection.
            var scollection = X509Certificate2UI.SelectFromCollection(
                    certs, "Danh sách chữ ký số",
                    "Chọn chữ ký số để thực hiện ký hóa đơn", X509SelectionFlag.SingleSelection);

            if (scollection.Count == 0) throw new Exception("CERT_CANCEL");

            X509Certificate2 certificate=null;
            foreach (var item in scollection)
            {
                if (item.IsValid(taxCode))
                {
                    certificate = item;
                    break;
                }
            }
            if (certificate == null) throw new Exception("CERT_NOTMATCH");

            var certEx = DateTime.Parse(certificate.GetExpirationDateString());
            var certNow = DateTime.Now;
            var chain = new X509Chain();
            // Revocation is checked online for the whole chain with a one-second retrieval
            // timeout.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromMilliseconds(1000);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            if (!chain.Build(certificate))
                foreach (X509ChainStatus chainstatus in chain.ChainStatus)
                {
                    // Failures only from offline or unknown revocation status are tolerated; any
                    // other chain status throws CERT_CRL.
                    if (chainstatus.Status == X509ChainStatusFlags.OfflineRevocation) continue;
                    if (chainstatus.Status == X509ChainStatusFlags.RevocationStatusUnknown) continue;
                    throw new Exception("CERT_CRL");
                }
            if (certEx < certNow) throw new Exception("CERT_EXPIRED");
            return new Signature { Certificate = certificate };
        }

        /// <summary>
        /// Pulls every tax-code-shaped token from the subject and compares it with the request code
        /// with hyphens removed. For example subject text 1234567890-001 matches a request of
        /// 1234567890001 or 1234567890-001.
        /// </summary>
        private static bool IsValid(this X509Certificate2 cert, string taxCode)
        {
            string[] testTaxCode = { "0101300111", "0101300222", "0101300333", "0101300444", "0101300842-999", "0301472278" };
            // Ten digits, optionally followed by a hyphen and three more digits.
            var matches = Regex.Matches(cert.Subject, @"\d{10}-{0,1}(\d{3}){0,1}");
            var taxCodes = matches.Cast<Match>().Select(match => match.Value).ToList();
            if (taxCodes == null || taxCodes.Count == 0)
            {
                Logger.Error(new Exception("Empty token taxcode"));
                return false;
            }
            if (string.IsNullOrEmpty(taxCode))
            {
                Logger.Error(new Exception("Empty request taxcode"));
                return false;
            }
            Logger.Infor("Request taxcode: " + taxCode);
            // Codes in testTaxCode are accepted for any certificate whose subject holds at least
            // one code, without comparing them.
            if (testTaxCode.Contains(taxCode))
            {
                Logger.Infor("Taxcode Test");
                return true;
            }

            var input = taxCode.Replace("-", "");
            foreach (var tax in taxCodes)
                if (string.Equals(tax.Replace("-", ""), input))
                {
                    return true;
                }

            return false;
        }
    }
}
