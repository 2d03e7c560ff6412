using System.Collections.Generic;

namespace com.evtaro.einvoice.core.Models
{
    public class EContract
    {
        public string Id { get; set; }
        public string Guid { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public int PageIndex { get; set; }
        public List<EcontractPosition> Positions { get; set; }
        public byte[] PdfData { get; set; }
        public string Result { get; set; }
    }
}
