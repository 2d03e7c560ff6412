/*
 * Declares the members a builder exposes for preparing data and returning a SignatureEiv.
 */
using System.IO.Compression;

namespace EinvoiceSignLib
{
    public interface IBuilder
    {
        void SetData();
        SignatureEiv GetSignatureEiv();
        SignatureEiv GetSetDataSignatureEiv();
    }
}
