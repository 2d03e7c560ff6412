/*
 * Global settings: a logging switch and a URI passed to the XML signer.
 */
namespace com.evtaro.einvoice.core
{
    public static class Common
    {
        public static bool IsLog { get; set; }
        public static string Uri { get; set; }
    }
}
