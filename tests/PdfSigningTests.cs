using System.IO;
using com.evtaro.einvoice.core.Models;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace Security.Tests
{
    [Collection("certificate")]
    public class PdfSigningTests
    {
        private readonly CertificateFixture fixture;

        public PdfSigningTests(CertificateFixture fixture)
        {
            this.fixture = fixture;
        }

        public static byte[] NewPdf(int pages)
        {
            using (var output = new MemoryStream())
            {
                var document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, output);
                document.Open();
                for (var page = 1; page <= pages; page++)
                {
                    document.Add(new Paragraph("Trang " + page));
                    document.NewPage();
                }
                document.Close();
                return output.ToArray();
            }
        }

        /// <summary>Checks every signature of the PDF against the test certificate and returns the pages they are drawn on.</summary>
        public static int[] SignedPages(byte[] pdf, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            var fields = new PdfReader(pdf).AcroFields;
            var names = fields.GetSignatureNames();
            var pages = new int[names.Count];
            for (var i = 0; i < names.Count; i++)
            {
                var signature = fields.VerifySignature(names[i]);
                Assert.True(signature.Verify());
                Assert.Equal(certificate.RawData, signature.SigningCertificate.GetEncoded());
                pages[i] = (int)fields.GetFieldPositions(names[i])[0];
            }
            return pages;
        }

        [Fact]
        public void SignsAPdfInvoiceOnItsFirstPage()
        {
            var result = CertificateFixture.Process(new SignJson { TaxCode = CertificateFixture.TaxCode, PdfData = NewPdf(2) });

            Assert.Equal("OK", result.Result);
            Assert.Equal(new[] { 1 }, SignedPages(result.PdfData, fixture.Certificate));
        }
    }
}
