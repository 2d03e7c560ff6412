// Stand-in for the outside PDF-signing library ESignLibrary.ESign: only the members that
// PdfSigner calls. The work is handed to iTextSharp.LGPLv2.Core, which signs in append mode
// (earlier signatures stay valid) with the certificate's private key, drawing the signature
// signWidth by signHeight in the TrueType font at PathOfFont.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using com.evtaro.einvoice.core.Models;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Security;

namespace ESignLibrary
{
    public static class ESign
    {
        public static string PathOfFont;
        public static int signRender;
        public static float signHeight;
        public static float signWidth;
        public static int trang;
        public static float LeDoc;
        public static float LeNgang;

        /// <summary>Signs on page trang, in its lower right corner, LeNgang and LeDoc away from the edges.</summary>
        public static void ETAXSignPDFTSD(X509Certificate2 cert, DateTime signDate, byte[] input, ref byte[] output)
        {
            output = SignPdf(cert, signDate, input, trang, size => new Rectangle(size.Right - LeNgang - signWidth,
                size.Bottom + LeDoc, size.Right - LeNgang, size.Bottom + LeDoc + signHeight));
        }

        /// <summary>Signs on the page given, with the lower left corner of the signature at (x, y).</summary>
        public static void EContractSignPDF(float x, float y, int page, X509Certificate2 cert, DateTime signDate,
            byte[] input, ref byte[] output, ref SignJson signJson)
        {
            output = SignPdf(cert, signDate, input, page, size => new Rectangle(x, y, x + signWidth, y + signHeight));
        }

        /// <summary>Signs on the page given, where place turns the page's size into the signature's rectangle.</summary>
        private static byte[] SignPdf(X509Certificate2 cert, DateTime signDate, byte[] input, int page, Func<Rectangle, Rectangle> place)
        {
            var reader = new PdfReader(input);
            using (var output = new MemoryStream())
            {
                var stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
                var appearance = stamper.SignatureAppearance;
                appearance.SetCrypto(DotNetUtilities.GetKeyPair(cert.PrivateKey).Private,
                    new[] { DotNetUtilities.FromX509Certificate(cert) }, null, PdfSignatureAppearance.WincerSigned);
                appearance.SignDate = signDate;
                appearance.Render = (PdfSignatureAppearance.SignatureRender)signRender;
                appearance.Acro6Layers = true;
                appearance.Layer2Font = new Font(BaseFont.CreateFont(PathOfFont, BaseFont.IDENTITY_H, BaseFont.EMBEDDED), 8);
                appearance.SetVisibleSignature(place(reader.GetPageSize(page)), page, null);
                stamper.Close();
                reader.Close();
                return output.ToArray();
            }
        }
    }
}
