using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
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

        /// <summary>Starts the contract API stand-in on a free loopback port, serving a folder of its own.</summary>
        private static Uri StartContractApi()
        {
            Directory.CreateDirectory(Folder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = ContractApi.Program.Listen(port);
            new Thread(() => ContractApi.Program.Serve(listener, Folder)) { IsBackground = true }.Start();
            return new Uri($"http://127.0.0.1:{port}/");
        }

        private static SignJson Request(string id) => new SignJson
        {
            TaxCode = CertificateFixture.TaxCode,
            UrlApi = ContractApiUrl,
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
    }
}
