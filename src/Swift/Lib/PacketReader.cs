/*
 * Reads little-endian values from a slice of a byte array. Its helpers read var-len integers and
 * two kinds of length-prefixed strings, mirroring PacketWriter and JsonBinaryWriter.
 */
using System.IO;
using System.Text;

namespace Swift.Lib
{
    /// <summary>
    /// Reads count bytes of an array from offset on; Seek is the position in the whole array.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        private byte[] bytes;

        /// <summary>
        /// The stream spans bytes 0 to offset + count, so reads stop at the slice's end, and
        /// starting at offset keeps Seek in whole-array terms: offset 10 and count 20 give a
        /// 30-byte stream read from 10.
        /// </summary>
        public PacketReader(byte[] bytes, int offset, int count) : base(new MemoryStream(bytes, 0, offset + count))
        {
            this.bytes = bytes;
            Seek = offset;
        }

        public int Seek
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public byte[] GetArray()
        {
            // The whole array, not just the slice.
            return bytes;
        }

        public sbyte ReadInt8()
        {
            return ReadSByte();
        }

        public byte ReadUint8()
        {
            return ReadByte();
        }

        public ushort ReadUint16()
        {
            return ReadUInt16();
        }

        public uint ReadUint32()
        {
            return ReadUInt32();
        }

        public ulong ReadUint64()
        {
            return ReadUInt64();
        }

        public bool ReadBool()
        {
            return ReadBoolean();
        }

        public float ReadFloat()
        {
            return ReadSingle();
        }

        public Float ReadFixedFloat()
        {
            return new Float { flt_value = ReadSingle() };
        }

        public uint ReadVarLenUint32()
        {
            // Casting back restores a uint written through an int cast, as JsonBinaryWriter does.
            return (uint)Read7BitEncodedInt();
        }

        public int ReadVarLenInt32()
        {
            return Read7BitEncodedInt();
        }

        public ulong ReadVarLenUint64()
        {
            // Likewise a ulong written through a long cast.
            return (ulong)Read7BitEncodedInt64();
        }

        public long ReadVarLenInt64()
        {
            return Read7BitEncodedInt64();
        }

        /// <summary>
        /// A var-len byte count, then UTF-8, as ReadString.
        /// </summary>
        public string ReadVarLenString()
        {
            return ReadString();
        }

        /// <summary>
        /// A 2-byte byte count, then UTF-8.
        /// </summary>
        public string ReadString2()
        {
            // Mirrors JsonBinaryWriter's element strings: a 2-byte count, then the UTF-8 bytes.
            return Encoding.UTF8.GetString(ReadBytes(ReadUint16()));
        }
    }
}
