/*
 * Converts strings to compact byte arrays and back for storage in drawings and files. Encoding
 * runs text to UTF-8, then Base64, then UTF-8 bytes of that Base64 text, and Deflate-compresses
 * the result. Decoding reverses each step in the opposite order. A single shared instance is
 * exposed because the private constructor blocks any other.
 */
using System.Linq;

using System.IO;
using System.IO.Compression;

using System.Text;

namespace FENVALIN.Serialization
{
    public class AQSerializationInterface
    {
        private AQSerializationInterface() { }

        // singleton
        public static AQSerializationInterface Instance { get; } = new AQSerializationInterface();

        public string DeserializeBytes(byte[] compressed)
        {
            // Bytes not made by CompressStringToBytes fail here, either in Deflate decoding or in
            // Base64 parsing.
            return DecodeBase64String(Encoding.UTF8.GetString(DecompressBytes(compressed)));
        }

        public byte[] CompressStringToBytes(string s)
        {
            // An empty string gives an empty Base64 string and then empty bytes, so this returns
            // null rather than an empty array.
            return CompressBytes(Encoding.UTF8.GetBytes(EncodeBase64String(s)));
        }

        #region Private Methods

        private byte[] CompressBytes(byte[] bytes)
        {
            byte[] compressedBytes = null;

            // Null or empty input skips compression and returns null.
            if(bytes is not null && bytes.Any())
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream is still usable after the Deflate
                    // stream is closed.
                    using (var zip = new DeflateStream(ms, CompressionMode.Compress, true))
                    {
                        foreach(byte b in bytes)
                        {
                            zip.WriteByte(b);
                        }

                        zip.Flush();
                        // Closing writes Deflate's final block into the memory stream, so it has
                        // to happen before ToArray or the output would be cut short.
                        zip.Close();
                    }

                    // get the bytes from the memorystream
                    compressedBytes = ms.ToArray();
                }
            }

            return compressedBytes;
        }

        /// <summary>
        /// A null array makes the MemoryStream constructor throw ArgumentNullException.
        /// </summary>
        private byte[] DecompressBytes(byte[] bytes)
        {
            byte[] decompressedBytes = null;

            using (var ms = new MemoryStream())
            {
                using (var ms2 = new MemoryStream(bytes))
                {
                    using (var zip = new DeflateStream(ms2, CompressionMode.Decompress, true))
                    {
                        bool stop = false;

                        while (stop == false)
                        {
                            int b = zip.ReadByte();

                            // ReadByte returns -1 at the end of the decompressed data, which ends
                            // the loop.
                            if (b < 0)
                                stop = true;
                            else
                                ms.WriteByte((byte)b);
                        }
                    }
                }

                // get the bytes from the memorystream
                decompressedBytes = ms.ToArray();
            }

            return decompressedBytes;
        }

        private string DecodeBase64String(string encoded)
        {
            return Encoding.UTF8.GetString(System.Convert.FromBase64String(encoded));
        }

        private string EncodeBase64String(string unencoded)
        {
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(unencoded));
        }

        #endregion
    }
}
