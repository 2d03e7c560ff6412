/*
 * Signs a PDF with a given certificate through ESignLibrary, setting the library's static
 * appearance options before each call.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using com.evtaro.einvoice.core.Models;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class PdfSigner
    {
        public static byte[] Sign(byte[] sByteData, X509Certificate2 cert)
        {

            ESignLibrary.ESign.PathOfFont = AppDomain.CurrentDomain.BaseDirectory + "times.ttf";
            Logger.Infor(ESignLibrary.ESign.PathOfFont);
            ESignLibrary.ESign.signRender = 3;
            ESignLibrary.ESign.signHeight = 40;
            ESignLibrary.ESign.signWidth = 200;
            ESignLibrary.ESign.trang = 1;
            ESignLibrary.ESign.LeDoc = 1;
            ESignLibrary.ESign.LeNgang = 0;

            // The signed bytes come back through the ref argument and replace the input array that
            // is returned.
            ESignLibrary.ESign.ETAXSignPDFTSD(cert,DateTime.Now, sByteData, ref sByteData);


            return sByteData;
        }
    }
}
