/*
 * Compresses a string as UTF-8 into an in-memory gzip stream, and turns gzip data back into a
 * UTF-8 string or copies it into another stream. The string form of DecompressGzipStream
 * decompresses into a MemoryStream through the stream overload.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Velrania.Server.Core.Util
{
    public class CompressionUtil
    {
        #region Public Methods

        public static Stream CreateGZipCompressionStream(string str, bool leaveopen)
        {
            var data = Encoding.UTF8.GetBytes(str);

            var ms = new MemoryStream();

            using (var inStream = new MemoryStream(data))
            using (var gzipstream = new GZipStream(ms, CompressionMode.Compress, leaveopen))
            {
                inStream.CopyTo(gzipstream);
                gzipstream.Flush();
            }

            // When leaveopen is false, disposing the GZipStream has already closed ms, so its
            // bytes are copied into a new readable stream; otherwise ms is still open and is
            // rewound to the start.
            if (!leaveopen)
            {
                return new MemoryStream(ms.ToArray());
            }

            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        public static string DecompressGzipStream(Stream compressed)
        {
            string str = null;

            using (var ms = new MemoryStream())
            {
                DecompressGzipStream(compressed, ms);

                str = Encoding.UTF8.GetString(ms.ToArray());
            }

            return str;
        }

        public static void DecompressGzipStream(Stream compressed, Stream output)
        {
            // Disposing the GZipStream also closes the compressed input stream, while output is
            // left open.
            using (var zip = new GZipStream(compressed, CompressionMode.Decompress))
            {
                zip.CopyTo(output);
            }
        }
        #endregion
    }
}
