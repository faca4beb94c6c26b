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
            return dst.ToArray();
        }

        public static byte[] SharpZipDecompress(byte[] bs, int offset, int count)
        {
            MemoryStream dst = new MemoryStream();
            using (InflaterInputStream zip = new InflaterInputStream(new MemoryStream(bs, offset, count)))
            {
                zip.CopyTo(dst);
            }
            return dst.ToArray();
        }
    }
}
