namespace com.evtaro.einvoice.core.Models
{
    public class ResultData
    {
        public string Result { get; set; }
    }
}
