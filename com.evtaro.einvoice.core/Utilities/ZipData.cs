/*
 * Packs a string into Base64 text and back. The packed form is a four-byte length of the UTF-8
 * text, in BitConverter byte order, followed by its gzip bytes. CompressString builds the outgoing
 * contract payload and DecompressString unpacks the incoming request in ProcessMessage. A decode
 * failure is reported as INVALID_CONTENT.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class ZipData
    {
        public static string CompressString(this string plainText)
        {
            Logger.Infor("Start Compress string");
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            using (var lMemoryStream = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after disposing the GZipStream, which
                // flushes the gzip trailer.
                using (var lGZipStream = new GZipStream(lMemoryStream, CompressionMode.Compress, true))
                {
                    lGZipStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                }

                lMemoryStream.Position = 0;

                var compressedBytes = new byte[lMemoryStream.Length];
                lMemoryStream.Read(compressedBytes, 0, compressedBytes.Length);

                var gZipBuffer = new byte[compressedBytes.Length + 4];
                Buffer.BlockCopy(compressedBytes, 0, gZipBuffer, 4, compressedBytes.Length);
                // For example, text of 3 bytes gets a prefix of 03 00 00 00 on a little-endian
                // machine.
                Buffer.BlockCopy(BitConverter.GetBytes(plainTextBytes.Length), 0, gZipBuffer, 0, 4);
                var final = Convert.ToBase64String(gZipBuffer);
                Logger.Infor("End Compress string");
                return final;
            }
        }

        public static string DecompressString(this string compressedText)
        {
            try
            {
                Logger.Infor("Start Decompress string");
                var gZipBuffer = Convert.FromBase64String(compressedText);
                using (var lMemoryStream = new MemoryStream())
                {
                    int msgLength = BitConverter.ToInt32(gZipBuffer, 0);
                    lMemoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                    // Sized from the prefix, so a shorter gzip stream leaves trailing zero bytes
                    // in the decoded text.
                    var buffer = new byte[msgLength];

                    lMemoryStream.Position = 0;
                    using (var lGZipStream = new GZipStream(lMemoryStream, CompressionMode.Decompress))
                    {
                        int offset = 0, read;
                        // Read may return fewer bytes than asked, so reading repeats until the
                        // buffer is full or the stream ends.
                        while (offset < buffer.Length && (read = lGZipStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                            offset += read;
                    }

                    var str = System.Text.Encoding.UTF8.GetString(buffer);
                    Logger.Infor("End Decompress string");
                    return str;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // The message carries the undecoded input after the code.
                throw new Exception("INVALID_CONTENT\n" + compressedText);
            }
        }
    }
}
