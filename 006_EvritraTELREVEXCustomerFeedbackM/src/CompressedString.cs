/*
 * Turns text into gzip-compressed UTF-8 bytes and turns such bytes back into text. The two methods
 * are exact inverses, so Decompress(Compress(s)) returns s. Each call builds and disposes its own
 * streams, and no state is shared between calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net.NetworkInformation;

namespace Evritra.TELREVEX.CustomerFeedback.Manager
{
    public static class CompressedString
    {
        /// <summary>
        /// Throws ArgumentNullException for null. An empty string still returns a non-empty array,
        /// because the gzip header and footer are always written.
        /// </summary>
        public static byte[] Compress(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            byte[] compressedBytes = null;
   
            using (MemoryStream compressedStream = new MemoryStream())
            {
                using (GZipStream compressor = new GZipStream(compressedStream, CompressionMode.Compress, false))
                {
                    byte[] uncompressedBytes = Encoding.UTF8.GetBytes(text);
                    compressor.Write(uncompressedBytes, 0, uncompressedBytes.Length);
                    // Closing the compressor before ToArray is required, because the gzip footer
                    // is only written on close. MemoryStream.ToArray still works after the
                    // underlying stream has been closed.
                    compressor.Flush();
                    compressor.Close();

                    compressedBytes = compressedStream.ToArray();
                }            
            }

            return compressedBytes;
        }

        public static string Decompress(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            string decompressedString = null;            

            // The stream is opened read-only over the caller's array.
            using (MemoryStream compressedStream = new MemoryStream(data, false))
            {
                // Input that is not valid gzip makes GZipStream throw InvalidDataException, which
                // reaches the caller.
                using (GZipStream decompressor = new GZipStream(compressedStream, CompressionMode.Decompress, false))
                {
                    using (StreamReader reader = new StreamReader(decompressor, Encoding.UTF8))
                    {
                        decompressedString = reader.ReadToEnd();
                        reader.Close();
                    }
                    decompressor.Close();
                }
            }

            return decompressedString;
        }
    }
}
