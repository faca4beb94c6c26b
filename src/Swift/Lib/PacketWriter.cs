using System;
using System.IO;

namespace Swift.Lib
{
    /// <summary>
    /// Little-endian packet writer; PacketReader is its mirror.
    /// </summary>
    public class PacketWriter : BinaryWriter
    {
        [ThreadStatic]
        private static PacketWriter curWriter;

        /// <summary>
        /// The current thread's writer, reused: it is emptied each time it is taken and by each ToArray.
        /// </summary>
        public static PacketWriter CurWriter
        {
            get
            {
                if (curWriter == null)
                {
                    curWriter = new PacketWriter();
                }
                curWriter.OutStream.SetLength(0);
                return curWriter;
            }
        }

        public PacketWriter() : base(new MemoryStream())
        {
        }

        public new int Seek
        {
            get { return (int)OutStream.Position; }
            set { OutStream.Position = value; }
        }

        public void WriteUint8(byte v)
        {
            Write(v);
        }

        public void WriteUint16(uint v)
        {
            Write((ushort)v);
        }

        public void WriteInt32(int v)
        {
            Write(v);
        }

        public void WriteBuffer2(byte[] bs)
        {
            WriteBuffer2(bs, 0, bs == null ? 0 : bs.Length);
        }

        /// <summary>
        /// A 2-byte length, then the bytes; an empty body is one byte, 1 for null, so that a
        /// packet never has an empty body.
        /// </summary>
        public void WriteBuffer2(byte[] bs, int offset, int count)
        {
            WriteUint16((uint)count);
            if (count == 0)
            {
                Write((byte)(bs == null ? 1 : 0));
            }
            else
            {
                Write(bs, offset, count);
            }
        }

        /// <summary>
        /// Everything up to the furthest byte written; the writer is empty afterwards.
        /// </summary>
        public byte[] ToArray()
        {
            MemoryStream stream = (MemoryStream)OutStream;
            byte[] bs = stream.ToArray();
            stream.SetLength(0);
            return bs;
        }
    }
}
