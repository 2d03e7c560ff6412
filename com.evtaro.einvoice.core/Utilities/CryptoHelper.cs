/*
 * Converts strings to and from Base64 over their UTF-8 bytes, as extension methods used on request
 * and reply text.
 */
using System;
using System.Text;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class CryptoHelper
    {
        public static string Base64Encode(this string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(this string base64EncodedData)
        {
            try
            {
                // Malformed input is reported as INVALID_CONTENT, the code ProcessMessage puts in
                // Note.
                var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
                return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch { throw new Exception("INVALID_CONTENT"); }
        }
    }
}
