namespace com.evtaro.einvoice.core.Models
{
    public class ResultGetData
    {
        public Notify Result { get; set; }
    }
}
