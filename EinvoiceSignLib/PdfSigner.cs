/*
 * Applies one visible PDF signature per requested position through the static ESign API, after
 * first setting its font path, render mode, size and orientation fields. Each call writes its
 * output back into sByteData, so every position signs the already-signed bytes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ESignLibrary;
using com.evtaro.einvoice.core.Models;

namespace EinvoiceSignLib
{
    public static class PdfSigner
    {
        public static byte[] Sign(byte[] sByteData, X509Certificate2 cert, List<EcontractPosition> positions, ref SignJson signJson)
        {
            try
            {
                ESign.PathOfFont = AppDomain.CurrentDomain.BaseDirectory + "times.ttf";
                ESign.signRender = 3;
                ESign.signHeight = 37;
                ESign.signWidth = 210;
                ESign.LeDoc = 1;
                ESign.LeNgang = 0;

                foreach (var position in positions)
                {
                    // A PageIndex of 0 is sent as page 1; any other value passes through
                    // unchanged.
                    ESign.EContractSignPDF(position.X, position.Y, position.PageIndex == 0 ? 1 : position.PageIndex, cert,
                        DateTime.Now, sByteData, ref sByteData, ref signJson);
                }
                // With an empty positions list the input bytes come back unchanged.
                return sByteData;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
