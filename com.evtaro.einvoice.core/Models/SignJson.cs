using System;
using System.Collections.Generic;

namespace com.evtaro.einvoice.core.Models
{
    public class SignJson
    {
        public string TaxCode { get; set; }
        public int Signer { get; set; }
        public List<Invoice> Eivs { get; set; }
        public byte[] PdfData { get; set; }
        public List<EContract> PdfDatas { get; set; }
        public Uri UrlApi { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SignVersion { get; set; }
        public string Result { get; set; }
        public string Note { get; set; }
        public Notify Notify { get; set; }
    }
}
