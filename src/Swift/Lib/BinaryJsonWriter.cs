/*
 * Builds the binary form in a growing memory stream: the FourCC first, then for each value a
 * one-byte JSONType code followed by the value in BinaryWriter's little-endian layout. Containers
 * write only their code and count, and the caller then writes the entries. Arrays write their
 * element type once, after which WriteObject writes bare values. Shared strings are numbered per
 * writer, so one writer serves one output, and GetBytes returns the whole of it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Swift.Lib
{
    /// <summary>
    /// FastJson's binary form: the FourCC, then little-endian values. Floats and doubles are
    /// stored in 32 bits.
    /// </summary>
    public class BinaryJsonWriter : BinaryWriter, IJsonWriter
    {
        /// <summary>
        /// Maps each shared string to the index it got when first written; the map lives as long as
        /// the writer.
        /// </summary>
        private Dictionary<string, int> sharedStrings = new Dictionary<string, int>();

        /// <summary>
        /// Capacity only sizes the stream's initial buffer; the stream grows as needed.
        /// </summary>
        public BinaryJsonWriter(int capacity) : base(new MemoryStream(capacity))
        {
            Write(FastJson.FourCC);
        }

        public byte[] GetBytes()
        {
            // Includes the FourCC and everything written so far.
            return ((MemoryStream)OutStream).ToArray();
        }

        private void WriteType(JSONType type)
        {
            Write((byte)type);
        }

        public void WriteNull(object v)
        {
            // Only the code is written; v is not read.
            WriteType(JSONType.eJT_Null);
        }

        public void WriteEnum(int v)
        {
            WriteType(JSONType.eJT_Enum);
            Write(v);
        }

        public void WriteBoolean(bool v)
        {
            WriteType(JSONType.eJT_Boolean);
            Write(v);
        }

        public void WriteSByte(sbyte v)
        {
            WriteType(JSONType.eJT_SByte);
            Write(v);
        }

        public void WriteByte(byte v)
        {
            WriteType(JSONType.eJT_Byte);
            Write(v);
        }

        public void WriteInt16(short v)
        {
            WriteType(JSONType.eJT_Int16);
            Write(v);
        }

        public void WriteUInt16(ushort v)
        {
            WriteType(JSONType.eJT_UInt16);
            Write(v);
        }

        public void WriteInt32(int v)
        {
            WriteType(JSONType.eJT_Int32);
            Write(v);
        }

        public void WriteUInt32(uint v)
        {
            WriteType(JSONType.eJT_UInt32);
            Write(v);
        }

        public void WriteInt64(long v)
        {
            WriteType(JSONType.eJT_Int64);
            Write(v);
        }

        public void WriteUInt64(ulong v)
        {
            WriteType(JSONType.eJT_UInt64);
            Write(v);
        }

        public void WriteSingle(float v)
        {
            WriteType(JSONType.eJT_Single);
            Write(v);
        }

        public void WriteDouble(double v)
        {
            WriteType(JSONType.eJT_Double);
            // Narrowed to 32 bits, so precision beyond a float is lost; 0.1 comes back as the
            // nearest float, about 0.100000001.
            Write((float)v);
        }

        public void WriteString(string v)
        {
            WriteType(JSONType.eJT_String);
            // BinaryWriter prefixes the UTF-8 bytes with their count as a 7-bit var-len int.
            Write(v);
        }

        /// <summary>
        /// The string's index; the first time, the string follows it.
        /// </summary>
        public void WriteSharedString(string v)
        {
            WriteType(JSONType.eJT_SharedString);
            int index;
            if (sharedStrings.TryGetValue(v, out index))
            {
                Write(index);
                return;
            }

            // Indices go 0, 1, 2 in first-seen order: writing "a", "b", "a" gives 0 "a", then 1
            // "b", then 0 alone.
            index = sharedStrings.Count;
            sharedStrings.Add(v, index);
            Write(index);
            Write(v);
        }

        public void WriteDictionary(int count)
        {
            WriteType(JSONType.eJT_Dictionary);
            Write(count);
        }

        public void WriteUserObject(int count)
        {
            WriteType(JSONType.eJT_UserObject);
            Write(count);
        }

        public void WriteArray(JSONType elementType, int count)
        {
            WriteType(JSONType.eJT_Array);
            WriteType(elementType);
            // The count elements follow, each written through WriteObject with elementType.
            Write(count);
        }

        public void WriteObject(JSONType type, object v)
        {
            // Values are unboxed to the exact type named, so a boxed value of another type, such
            // as an int under eJT_Int64, throws InvalidCastException.
            switch (type)
            {
                case JSONType.eJT_Boolean:
                    Write((bool)v);
                    break;
                case JSONType.eJT_SByte:
                    Write((sbyte)v);
                    break;
                case JSONType.eJT_Byte:
                    Write((byte)v);
                    break;
                case JSONType.eJT_Int16:
                    Write((short)v);
                    break;
                case JSONType.eJT_UInt16:
                    Write((ushort)v);
                    break;
                case JSONType.eJT_Int32:
                    Write((int)v);
                    break;
                case JSONType.eJT_UInt32:
                    Write((uint)v);
                    break;
                case JSONType.eJT_Int64:
                    Write((long)v);
                    break;
                case JSONType.eJT_UInt64:
                    Write((ulong)v);
                    break;
                case JSONType.eJT_Single:
                case JSONType.eJT_Double:
                    // A Float is written as its float, and other numbers go through
                    // Convert.ToSingle, so both codes take 4 bytes.
                    Write(v is Float ? ((Float)v).flt_value : Convert.ToSingle(v));
                    break;
                case JSONType.eJT_String:
                    Write((string)v);
                    break;
                default:
                    // Null, enums, shared strings and containers have no bare element form here.
                    throw new Exception("Unkown JSON type, type=" + type);
            }
        }
    }
}
