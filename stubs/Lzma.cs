// Stand-in for the LZMA SDK's C# coder classes (SevenZip.Compression.LZMA.Encoder and Decoder),
// which no NuGet package here serves: only the members LzmaTool calls, handing the coding to
// SharpCompress's LzmaStream. Progress is never reported.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        private LzmaStream stream;

        /// <summary>
        /// Writes the 5 property bytes; Code then codes into the same stream with them.
        /// </summary>
        public void WriteCoderProperties(Stream outStream)
        {
            stream = new LzmaStream(new LzmaEncoderProperties(), false, outStream);
            outStream.Write(stream.Properties, 0, stream.Properties.Length);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
        {
            using (stream)
            {
                inStream.CopyTo(stream);
            }
        }
    }

    public class Decoder
    {
        private byte[] properties;

        public void SetDecoderProperties(byte[] properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// Decodes the rest of inStream, writing outSize bytes to outStream.
        /// </summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
        {
            using (LzmaStream stream = new LzmaStream(properties, inStream, -1, outSize))
            {
                stream.CopyTo(outStream);
            }
        }
    }
}
