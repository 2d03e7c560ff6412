using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using com.evtaro.einvoice.core.Models;
using Xunit;

namespace Security.Tests
{
    [Collection("certificate")]
    public class EContractTests
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "contracts-" + Guid.NewGuid().ToString("N"));
        private static readonly Uri ContractApiUrl = StartContractApi();
        private readonly CertificateFixture fixture;

        public EContractTests(CertificateFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Starts the contract API stand-in where the apiSign setting points, serving a folder of its own.</summary>
        private static Uri StartContractApi()
        {
            Directory.CreateDirectory(Folder);
            var url = new Uri(ConfigurationManager.AppSettings["apiSign"]);
            var listener = ContractApi.Program.Listen(url.Port);
            new Thread(() => ContractApi.Program.Serve(listener, Folder)) { IsBackground = true }.Start();
            return url;
        }

        private static SignJson Request(string id, Uri urlApi = null) => new SignJson
        {
            TaxCode = CertificateFixture.TaxCode,
            UrlApi = urlApi ?? ContractApiUrl,
            PdfDatas = new List<EContract>
            {
                new EContract
                {
                    Id = id,
                    Guid = Guid.NewGuid().ToString(),
                    Positions = new List<EcontractPosition>
                    {
                        new EcontractPosition { X = 60, Y = 80, PageIndex = 0 },
                        new EcontractPosition { X = 300, Y = 400, PageIndex = 2 }
                    }
                }
            }
        };

        [Fact]
        public void SignsAContractAtEachPositionAndSendsItBack()
        {
            File.WriteAllBytes(Path.Combine(Folder, "HD001.pdf"), PdfSigningTests.NewPdf(2));

            var result = CertificateFixture.Process(Request("HD001"));

            var contract = result.PdfDatas[0];
            Assert.Equal("OK", contract.Result);
            Assert.Null(contract.PdfData);
            Assert.Equal("1.0", result.SignVersion);
            Assert.Equal("success", result.Notify.Type);
            Assert.Equal("1 signed contract(s) stored.", result.Notify.Message);
            var signed = File.ReadAllBytes(Path.Combine(Folder, "HD001.signed.pdf"));
            Assert.Equal(new[] { 1, 2 }, PdfSigningTests.SignedPages(signed, fixture.Certificate));
        }

        [Fact]
        public void RefusesAContractTheApiDoesNotHave()
        {
            var result = CertificateFixture.Process(Request("HD404"));

            Assert.Equal("ERROR", result.Result);
            Assert.Equal("CERT_CANCEL", result.Note);
            Assert.False(File.Exists(Path.Combine(Folder, "HD404.signed.pdf")));
        }

        [Fact]
        public void RefusesAnApiOtherThanTheConfiguredOne()
        {
            var result = CertificateFixture.Process(Request("HD001", new UriBuilder(ContractApiUrl) { Port = ContractApiUrl.Port + 1 }.Uri));

            Assert.Equal("ERROR", result.Result);
            Assert.Equal("INVALID_CONTENT", result.Note);
        }
    }
}
