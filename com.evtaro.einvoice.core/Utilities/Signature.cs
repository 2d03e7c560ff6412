/*
 * Pairs a chosen certificate with an error state.
 */
using System.Security.Cryptography.X509Certificates;

namespace com.evtaro.einvoice.core.Utilities
{
    public class Signature
    {
        public X509Certificate2 Certificate { get; set; }
        public SignatureError Error { get; set; }
    }

    public enum SignatureError
    {
        Ok,
        NoCert,
        Cancel,
        Expired,
        Orther
    }
}
