using System;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Xml;
using com.evtaro.einvoice.core;
using com.evtaro.einvoice.core.Models;
using com.evtaro.einvoice.core.Utilities;
using EinvoiceSignLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    [Collection("certificate")]
    public class XmlSigningTests
    {
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
        private readonly CertificateFixture fixture;

        public XmlSigningTests(CertificateFixture fixture)
        {
            this.fixture = fixture;
        }

        private static string Invoice(string id, string dateTag = "NLap", string date = null) =>
            $"<HDon><DLHDon Id=\"{id}\"><TTChung><KHHDon>C26TAA</KHHDon><{dateTag}>{date ?? Today}</{dateTag}></TTChung>" +
            "<NDHDon><NBan><MST>0109876543</MST></NBan></NDHDon></DLHDon></HDon>";

        private static string InvoiceTT32(string extra = "") =>
            $"<inv:invoice xmlns:inv=\"urn:invoice\"><inv:invoiceData id=\"data\"><inv:invoiceIssuedDate>{Today}</inv:invoiceIssuedDate>" +
            $"<inv:signedDate>yyyy-MM-dd</inv:signedDate>{extra}</inv:invoiceData></inv:invoice>";

        private static SignJson Request(string content, int signer = 0) => new SignJson
        {
            TaxCode = CertificateFixture.TaxCode,
            Signer = signer,
            Eivs = new List<Invoice> { new Invoice { Content = content } }
        };

        /// <summary>Checks that a Signature stands under slot, with the Id given, and verifies with the test certificate.</summary>
        private void AssertSigned(string xml, string slot, string signatureId)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signature = (XmlElement)doc.SelectSingleNode(slot + "/*[local-name()='Signature']");
            Assert.NotNull(signature);
            Assert.Equal(signatureId, signature.GetAttribute("Id"));
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            Assert.True(signedXml.CheckSignature(fixture.Certificate, true));
        }

        public static IEnumerable<object[]> SellerDocuments => new[]
        {
            new object[] { Invoice("data123"), "/HDon/DSCKS/NBan", "NBan-data123" },
            new object[] { Invoice("data92"), "/HDon/DSCKS/NBan", "NBan" },
            new object[] { Invoice("data68", "TDLap"), "/HDon/DSCKS/NBan", "NBan" },
            new object[] { InvoiceTT32(), "/*", "seller" },
            new object[] { "<TKhai><DLTKhai Id=\"data123\"><KyKKhai>12/2026</KyKKhai></DLTKhai></TKhai>", "/TKhai/DSCKS/NNT", "NNT-data123" },
            new object[] { "<TBao><DLTBao Id=\"data123\"><So>1</So></DLTBao></TBao>", "/TBao/DSCKS/NNT", "NNT-data123" },
            new object[] { "<TBao><DLTBao Id=\"data123\"><So>1</So></DLTBao><DSCKS><NNT /></DSCKS></TBao>", "/TBao/DSCKS/NNT", "NNT-data123" },
            new object[] { "<BTHDLieu><DLBTHop Id=\"data123\"><TTChung><LHHoa>1</LHHoa></TTChung></DLBTHop></BTHDLieu>", "/BTHDLieu/DSCKS/NNT", "NNT-data123" },
            new object[] { "<BLai><DLBLai Id=\"data123\"><So>1</So></DLBLai></BLai>", "/BLai/DSCKS/TCTPhi", "TCTPhi-data123" },
            new object[] { "<CTu><DLCTu Id=\"data123\"><So>1</So></DLCTu></CTu>", "/CTu/DSCKS/TCTTNhap", "TCTTNhap-data123" },
            new object[] { "<BKe><DLBTHop Id=\"data123\"><TTChung><TCCTTNhap>1</TCCTTNhap></TTChung></DLBTHop></BKe>", "/BKe/DSCKS/TChuc", "TChuc-data123" },
            new object[] { "<TDiep><TTChung><MLTDiep>206</MLTDiep></TTChung><DLieu Id=\"dataMTT123\"><So>1</So></DLieu></TDiep>", "/TDiep/CKSNNT", "NNT-dataMTT123" },
            new object[] { Invoice("data123"), "/HDon/DSCKS/NMua", "NMua", 1 },
            new object[] { "<BLai><DLBLai Id=\"data123\"><So>1</So></DLBLai></BLai>", "/BLai/DSCKS/TCNBLai", "TCNBLai", 1 },
            new object[] { "<ChangePassword><DLHDon Id=\"data123\"><NewPassword>x</NewPassword></DLHDon></ChangePassword>", "/ChangePassword/DSCKS/NBan", "NBan-data123" },
        };

        [Theory]
        [MemberData(nameof(SellerDocuments))]
        public void SignsEachDocumentKindIntoItsSlot(string content, string slot, string signatureId, int signer = 0)
        {
            var result = CertificateFixture.Process(Request(content, signer));

            Assert.Null(result.Note);
            Assert.Equal("1.0", result.SignVersion);
            Assert.Equal("OK", result.Eivs[0].Result);
            AssertSigned(result.Eivs[0].Content, slot, signatureId);
        }

        [Fact]
        public void SignsTheInvoiceInsideACashRegisterMessageThenTheMessage()
        {
            var content = "<TDiep><TTChung><MLTDiep>1007</MLTDiep></TTChung><DLieu Id=\"dataMTT123\">" + Invoice("data123") + "</DLieu></TDiep>";

            var signed = CertificateFixture.Process(Request(content)).Eivs[0].Content;

            AssertSigned(signed, "/TDiep/DLieu/HDon/DSCKS/NBan", "NBan-data123");
            AssertSigned(signed, "/TDiep/CKSNNT", "NNT-dataMTT123");
            Assert.Contains("<MLTDiep>206</MLTDiep>", signed);
        }

        [Fact]
        public void SignsTheGoodsManifestToo()
        {
            var request = Request(Invoice("data123"));
            request.Eivs[0].IsBangKe = true;
            request.Eivs[0].Manifest = Invoice("data123");

            var invoice = CertificateFixture.Process(request).Eivs[0];

            AssertSigned(invoice.Content, "/HDon/DSCKS/NBan", "NBan-data123");
            AssertSigned(invoice.Manifest, "/HDon/DSCKS/NBan", "NBan-data123");
        }

        public static IEnumerable<object[]> Refusals()
        {
            var past = DateTime.Now.AddDays(-60).ToString("yyyy-MM-dd");
            var noCert = Request(Invoice("data123"));
            noCert.TaxCode = "0100000009";
            var lateInvoice = Request(Invoice("data123"));
            lateInvoice.Eivs[0].NGAY_HOA_DON = DateTime.Now.AddDays(-1);
            var empty = Request(null);
            empty.Eivs.Clear();
            var untrusted = Request(Invoice("data123"));
            untrusted.TaxCode = CertificateFixture.UntrustedTaxCode;
            var testBranchCert = Request(Invoice("data123"));
            testBranchCert.TaxCode = "0101300842";
            yield return new object[] { CertificateFixture.Message(noCert), "NO_CERT" };
            yield return new object[] { CertificateFixture.Message(untrusted), "CERT_CRL" };
            yield return new object[] { CertificateFixture.Message(testBranchCert), "CERT_NOTMATCH" };
            yield return new object[] { CertificateFixture.Message(Request(Invoice("data123", "NLap", past))), "CERT_INSPIRE" };
            yield return new object[] { CertificateFixture.Message(Request(InvoiceTT32($"<inv:NGAY_BIEN_BAN>{past}</inv:NGAY_BIEN_BAN>"))), "CERT_BB_INSPIRE" };
            yield return new object[] { CertificateFixture.Message(lateInvoice), "CERT_NHTLHNSV" };
            yield return new object[] { CertificateFixture.Message(Request(Invoice("data123", "NLap", DateTime.Now.AddDays(1).ToString("yyyy-MM-dd")))), "CERT_NHTNHNHD" };
            yield return new object[] { CertificateFixture.Message(empty), "INVALID_CONTENT" };
            yield return new object[] { "not a request", "INVALID_CONTENT\nnot a request" };
        }

        [Theory]
        [MemberData(nameof(Refusals))]
        public void RefusesWhatMustNotBeSigned(string data, string note)
        {
            var result = DataProcessing.ProcessMessage(new JObject { ["data"] = data });

            Assert.Equal("ERROR", result.Result);
            Assert.Equal(note, result.Note);
        }

        [Fact]
        public void VerifiesASignedDocumentAndNamesItsSigner()
        {
            var doc = new XmlDocument();
            doc.LoadXml(InvoiceTT32());
            doc.LoadXml(XmlSigner.Sign(doc, Token.GetCertificate(CertificateFixture.TaxCode).Certificate, "data", "seller"));

            Assert.True(XmlSigner.VerifyXmlFile(doc));
            Assert.Equal(fixture.Certificate.Thumbprint, XmlSigner.GetCertByXML(doc, "seller").Thumbprint);

            doc.GetElementsByTagName("inv:invoiceIssuedDate")[0].InnerText = "2020-01-01";
            Assert.False(XmlSigner.VerifyXmlFile(doc));

            var resigned = new XmlDocument();
            resigned.LoadXml(InvoiceTT32());
            resigned.LoadXml(XmlSigner.Sign(resigned, fixture.Untrusted, "data", "seller"));
            Assert.False(XmlSigner.VerifyXmlFile(resigned));
        }
    }
}
