using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Drawing;

namespace CyviVia.ManagementSuite.Data
{
    public class DataCompression
    {
        #region Methods

        /// <summary>
        /// A null image gives an empty string, and an empty string decodes back to null.
        /// </summary>
        public static string ImageToCompressedBase64String(Image img)
        {
            if (img == null) return String.Empty;
            return CompressAndEncode(ImageTools.ImageBytes(img));
        }

        public static Image ImageFromCompressedBase64String(string source)
        {
            if (String.IsNullOrEmpty(source)) return null;
            return ImageTools.ImageFromBytes(DecodeAndDecompress(source));
        }

        /// <summary>
        /// Plain gzip then Base64, with no length prefix, so this output is not interchangeable
        /// with Compress(String).
        /// </summary>
        public static string CompressAndEncode(Byte[] source)
        {
            return Convert.ToBase64String(Compress(source));
        }

        public static Byte[] DecodeAndDecompress(string source)
        {
            return Decompress(Convert.FromBase64String(source));
        }

        #region Explicit Byte[]

        public static byte[] Compress(Byte[] source)
        {
            using (var ms = new MemoryStream()) 
            {
                // leaveOpen keeps ms usable. The gzip footer is only written when zip is disposed,
                // so ToArray must come after this block.
                using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    zip.Write(source, 0, source.Length);
                }
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(Byte[] source)
        {
            using (var ms = new MemoryStream())
            {
                using (var msIn = new MemoryStream(source))
                {
                    using (var zip = new GZipStream(msIn, CompressionMode.Decompress))
                    {
                        zip.CopyTo(ms);
                    }
                }
                return ms.ToArray();
            }
        }

        #endregion Explicit Byte[]

        #region Explicit String

        /// <summary>
        /// Output is a 4-byte uncompressed length in machine byte order, then the gzip data, all as
        /// Base64. "abc" gives the prefix 03 00 00 00 on little-endian hardware.
        /// </summary>
        public static String Compress(String source)
        {
            // Create a MemoryStream object that writes to the output stream
            Byte[] packet = System.Text.Encoding.UTF8.GetBytes(source);
            var ms = new MemoryStream();
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(packet, 0, packet.Length);
            }
            // Rewind, since writing left the position at the end.
            ms.Position = 0;

            // Read the compressed data from the MemoryStream
            Byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // Carefully add in a true length at the beginning, so that the reader knows how many bytes to read.
            Byte[] complete = new byte[compressed.Length + 4];
            // The compressed data goes after the 4 length bytes, which are filled next.
            Buffer.BlockCopy(compressed, 0, complete, 4, compressed.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(packet.Length), 0, complete, 0, 4);
            return Convert.ToBase64String(complete);
        }

        /// <summary>
        /// Expects the layout from Compress(String). Bad Base64 throws FormatException, and the
        /// length prefix sizes the output buffer.
        /// </summary>
        public static String Decompress(String source)
        {
            Byte[] complete = Convert.FromBase64String(source);
            using (var ms = new MemoryStream())
            {
                // Figure out how many bytes we're expecting.  The reader should have inserted this for us in the first four bytes.
                int destLength = BitConverter.ToInt32(complete, 0);
                // Write the compressed bytes to the stream (but don't include the length bits in the beginning).
                ms.Write(complete, 4, complete.Length - 4);

                // Create an array of the correct number of bytes
                byte[] destination = new byte[destLength];

                // Align to the beginning of the stream so that we can use it.
                ms.Position = 0;

                // Read out the decompressed string; one Read may return fewer bytes than asked.
                using (var zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int read = 0, count;
                    while (read < destination.Length && (count = zip.Read(destination, read, destination.Length - read)) > 0)
                        read += count;
                }

                return System.Text.Encoding.UTF8.GetString(destination);
            }
        }

        #endregion Explicit String

        #region Stream only

        /// <summary>
        /// Disposing zip also closes dest, so dest cannot be used afterwards.
        /// </summary>
        public static void Compress(Stream source, Stream dest)
        {
            using (GZipStream zip = new GZipStream(dest, CompressionMode.Compress))
            {
                Worker(source, zip);
            }
        }

        /// <summary>
        /// Disposing zip also closes source.
        /// </summary>
        public static void Decompress(Stream source, Stream dest)
        {
            using (GZipStream zip = new GZipStream(source, CompressionMode.Decompress))
            {
                Worker(zip, dest);
            }
        }

        /// <summary>
        /// Copies in 4096-byte blocks until Read returns 0.
        /// </summary>
        static private void Worker(Stream input, Stream output)
        {
            int count;
            byte[] bytes = new byte[4096];
            while ((count = input.Read(bytes, 0, bytes.Length)) != 0)
            {
                output.Write(bytes, 0, count);
            }
        }


        #endregion Stream only

        #endregion Methods
    }
}
