namespace com.evtaro.einvoice.core.Models
{
    public class EcontractPosition
    {
        public float X { get; set; }
        public float Y { get; set; }
        public int PageIndex { get; set; }
    }
}
