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
    /// its private key into Mono's CurrentUser My store, where Token.GetCertificate looks for it.
    /// </summary>
    public class CertificateFixture : IDisposable
    {
        public const string TaxCode = "0109876543";
        public X509Certificate2 Certificate { get; }

        public CertificateFixture()
        {
            Common.Uri = "data";
            // xunit's AppDomain names the program folder without its closing slash, so the PDF
            // signing's BaseDirectory + "times.ttf" points beside the folder: the font goes there too.
            var font = AppDomain.CurrentDomain.BaseDirectory + "times.ttf";
            if (!File.Exists(font))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "times.ttf"), font);
            // Mono's key store loses the private key when one of its parts starts with a zero byte
            // (about one key in forty), so such a key is drawn again.
            RSAParameters parameters;
            do
            {
                using (var generated = new RSACryptoServiceProvider(2048))
                    parameters = generated.ExportParameters(true);
            } while (new[] { parameters.D, parameters.P, parameters.Q, parameters.DP, parameters.DQ, parameters.InverseQ }.Any(part => part[0] == 0));
            var keys = DotNetUtilities.GetRsaKeyPair(parameters);
            var name = new X509Name("CN=Cong ty Kiem thu, UID=MST:" + TaxCode);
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
            Certificate = new X509Certificate2(issued.GetEncoded());
            WithStore(store =>
            {
                store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectName, TaxCode, false));
                store.Add(Certificate);
            });
        }

        public void Dispose()
        {
            WithStore(store => store.Remove(Certificate));
        }

        private static void WithStore(Action<X509Store> action)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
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
