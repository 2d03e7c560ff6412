using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.evtaro.einvoice.core;
using com.evtaro.einvoice.core.Models;
using com.evtaro.einvoice.core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Makes a certificate valid from a month ago, with a tax code in its subject, and puts it with
    /// its private key into Mono's CurrentUser My store, where Token.GetCertificate looks for it, and
    /// into the Trust store as its own root. Beside it, two certificates that no trusted root vouches for
    /// go into My: one for another taxpayer and one for a test branch.
    /// </summary>
    public class CertificateFixture : IDisposable
    {
        public const string TaxCode = "0109876543";
        public const string UntrustedTaxCode = "0100000017";
        public const string TestBranchTaxCode = "0101300842-999";
        public X509Certificate2 Certificate { get; }
        /// <summary>The other taxpayer's certificate, as the store gives it, with its key.</summary>
        public X509Certificate2 Untrusted { get; private set; }
        private readonly X509Certificate2[] stored;

        public CertificateFixture()
        {
            Common.Uri = "data";
            // xunit's AppDomain names the program folder without its closing slash, so the PDF
            // signing's BaseDirectory + "times.ttf" points beside the folder: the font goes there too.
            var font = AppDomain.CurrentDomain.BaseDirectory + "times.ttf";
            if (!File.Exists(font))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "times.ttf"), font);
            Certificate = Issue("CN=Cong ty Kiem thu, UID=MST:" + TaxCode, NewKey());
            var otherKey = NewKey();
            var untrusted = Issue("CN=Cong ty Khac, UID=MST:" + UntrustedTaxCode, otherKey);
            stored = new[] { Certificate, untrusted, Issue("CN=Chi nhanh thu nghiem, UID=MST:" + TestBranchTaxCode, otherKey) };
            WithStore(StoreName.My, store =>
            {
                foreach (var code in new[] { TaxCode, UntrustedTaxCode, TestBranchTaxCode })
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectName, code, false));
                store.AddRange(new X509Certificate2Collection(stored));
            });
            // The store that was just added to hands back the objects added, without their key, so it is opened again.
            WithStore(StoreName.My, store => Untrusted = store.Certificates.Find(X509FindType.FindByThumbprint, untrusted.Thumbprint, false)[0]);
            WithStore(StoreName.Root, store => store.Add(Certificate));
        }

        /// <summary>
        /// Mono's key store loses the private key when one of its parts starts with a zero byte
        /// (about one key in forty), so such a key is drawn again.
        /// </summary>
        private static RSAParameters NewKey()
        {
            RSAParameters parameters;
            do
            {
                using (var generated = new RSACryptoServiceProvider(2048))
                    parameters = generated.ExportParameters(true);
            } while (new[] { parameters.D, parameters.P, parameters.Q, parameters.DP, parameters.DQ, parameters.InverseQ }.Any(part => part[0] == 0));
            return parameters;
        }

        /// <summary>Makes a self-signed certificate, its key kept where Mono looks for a stored certificate's key.</summary>
        private static X509Certificate2 Issue(string subject, RSAParameters parameters)
        {
            var keys = DotNetUtilities.GetRsaKeyPair(parameters);
            var name = new X509Name(subject);
            var builder = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-30));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            var issued = builder.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

            // Mono finds a stored certificate's key in the container named by the hash of its
            // to-be-signed part, as certmgr -importKey leaves it.
            var container = BitConverter.ToString(SHA256.Create().ComputeHash(issued.GetTbsCertificate())).Replace("-", "");
            using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container }))
            {
                key.ImportParameters(parameters);
                key.PersistKeyInCsp = true;
            }
            return new X509Certificate2(issued.GetEncoded());
        }

        public void Dispose()
        {
            WithStore(StoreName.My, store => store.RemoveRange(new X509Certificate2Collection(stored)));
            WithStore(StoreName.Root, store => store.Remove(Certificate));
        }

        private static void WithStore(StoreName name, Action<X509Store> action)
        {
            var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            action(store);
            store.Close();
        }

        /// <summary>Hands a request to ProcessMessage the way the example program and the web page do.</summary>
        public static SignJson Process(object request) =>
            DataProcessing.ProcessMessage(new JObject { ["data"] = Message(request) });

        public static string Message(object request) =>
            JsonConvert.SerializeObject(request).Base64Encode().CompressString();
    }

    [CollectionDefinition("certificate")]
    public class CertificateCollection : ICollectionFixture<CertificateFixture>
    {
    }
}
