/*
 * Reads, from a byte array held in memory, the binary form that BinaryJsonWriter writes. The
 * caller reads a type code with ReadType and then the matching value. It uses the inherited
 * BinaryReader reads, or ReadObject for array elements whose type was given once before them.
 * Shared strings build their table as they are read, so they must be read in the order they were
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Swift.Lib
{
    /// <summary>
    /// Reads what BinaryJsonWriter writes, after the FourCC.
    /// </summary>
    public class BinaryJsonReader : BinaryReader, IJsonReader
    {
        /// <summary>
        /// Index i holds the i-th distinct shared string met, matching the writer's dictionary.
        /// </summary>
        private List<string> sharedStrings = new List<string>();

        public BinaryJsonReader(byte[] rawBytes) : base(new MemoryStream(rawBytes))
        {
            // Skips the FourCC the writer put first.
            ReadBytes(FastJson.FourCC.Length);
        }

        public JSONType ReadType()
        {
            return (JSONType)ReadByte();
        }

        public new Float ReadSingle()
        {
            return new Float { flt_value = base.ReadSingle() };
        }

        public string ReadSharedString()
        {
            int index = ReadInt32();
            // An index equal to the table size marks a first occurrence, and its string follows;
            // with 2 known strings, index 2 reads a new one.
            if (index == sharedStrings.Count)
            {
                sharedStrings.Add(ReadString());
            }
            return sharedStrings[index];
        }

        public object ReadObject(JSONType type)
        {
            switch (type)
            {
                case JSONType.eJT_Boolean:
                    return ReadBoolean();
                case JSONType.eJT_SByte:
                    return ReadSByte();
                case JSONType.eJT_Byte:
                    return ReadByte();
                case JSONType.eJT_Int16:
                    return ReadInt16();
                case JSONType.eJT_UInt16:
                    return ReadUInt16();
                case JSONType.eJT_Int32:
                    return ReadInt32();
                case JSONType.eJT_UInt32:
                    return ReadUInt32();
                case JSONType.eJT_Int64:
                    return ReadInt64();
                case JSONType.eJT_UInt64:
                    return ReadUInt64();
                case JSONType.eJT_Single:
                    return base.ReadSingle();
                case JSONType.eJT_Double:
                    // The writer narrows doubles to 32 bits, so they are read as a float and
                    // widened.
                    return (double)base.ReadSingle();
                case JSONType.eJT_String:
                    return ReadString();
                default:
                    throw new Exception("Unkown JSON type, type=" + type);
            }
        }
    }
}
