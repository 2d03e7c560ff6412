using System;

namespace com.evtaro.einvoice.core.Models
{
    public class Invoice
    {
        public string Content { get; set; }
        public DateTime NGAY_HOA_DON { get; set; }
        public bool IsBangKe { get; set; }
        public string Manifest { get; set; }
        public string Result { get; set; }
    }
}
