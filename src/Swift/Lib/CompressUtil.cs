/*
 * Compresses and inflates byte ranges with SharpZipLib's deflate streams, capping the inflated
 * size.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Swift.Lib
{
    /// <summary>
    /// Deflate by SharpZipLib, for RPC bodies.
    /// </summary>
    public static class CompressUtil
    {
        public static byte[] SharpZipCompress(byte[] bs, int offset, int count)
        {
            MemoryStream dst = new MemoryStream();
            using (DeflaterOutputStream zip = new DeflaterOutputStream(dst))
            {
                zip.Write(bs, offset, count);
            }
            // Read after the deflater is disposed, since disposing finishes the compressed stream;
            // MemoryStream.ToArray still works once the stream is closed.
            return dst.ToArray();
        }

        /// <summary>
        /// Throws once the output would grow past maxLen.
        /// </summary>
        public static byte[] SharpZipDecompress(byte[] bs, int offset, int count, int maxLen)
        {
            MemoryStream dst = new MemoryStream();
            using (InflaterInputStream zip = new InflaterInputStream(new MemoryStream(bs, offset, count)))
            {
                byte[] buf = new byte[4096];
                int n;
                // A read of 0 bytes marks the end.
                while ((n = zip.Read(buf, 0, buf.Length)) > 0)
                {
                    // Checked before writing, so dst never exceeds maxLen: with maxLen 5000, reads
                    // of 4096 then 1000 bytes throw on the second, as 5096 > 5000.
                    if (dst.Length + n > maxLen)
                        throw new InvalidDataException("Decompressed body longer than " + maxLen);
                    dst.Write(buf, 0, n);
                }
            }
            return dst.ToArray();
        }
    }
}
