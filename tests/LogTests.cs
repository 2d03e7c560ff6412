using System.IO;
using com.evtaro.einvoice.core;
using com.evtaro.einvoice.core.Models;
using Xunit;

namespace Security.Tests
{
    [Collection("certificate")]
    public class LogTests
    {
        [Fact]
        public void WritesErrorsAlwaysAndDebugOnlyWhenLogging()
        {
            var folder = Path.Combine(Path.GetTempPath(), "Esign_log");
            var debug = Path.Combine(folder, "debug.txt");
            var error = Path.Combine(folder, "error.txt");
            File.Delete(debug);
            File.Delete(error);
            var request = new SignJson { TaxCode = "0100000009", PdfData = new byte[1] };

            Common.IsLog = false;
            CertificateFixture.Process(request);
            Assert.False(File.Exists(debug));
            Assert.Contains("NO_CERT", File.ReadAllText(error));

            Common.IsLog = true;
            CertificateFixture.Process(request);
            Assert.Contains("Enter ProcessMessage", File.ReadAllText(debug));
        }
    }
}
