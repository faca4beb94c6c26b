/*
 * Encodes a tree of numbers, strings, string-keyed and int-keyed dictionaries and lists into a
 * PacketWriter. Encode writes a flag and calls WriteValue, which writes a type code and recurses
 * through WriteElement, WriteDbase, WriteIntDictionary and WriteArray. With sharing on, dictionary
 * keys become indices into a table collected during the walk. The table is appended after the
 * value, and the value's byte size is patched in front of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Swift.Lib
{
    // 编码器, JsonBinaryReader的逆过程
    public class JsonBinaryWriter
    {
        private PacketWriter writer;
        /// <summary>
        /// While null, keys are written inline; an Encode with sharing sets a fresh list.
        /// </summary>
        private List<string> shareStringList = null;

        public JsonBinaryWriter(PacketWriter writer)
        {
            this.writer = writer;
        }

        /// <summary>
        /// The share-string flag, then the value; when sharing, the value is preceded by its size
        /// and followed by the table of the dictionary keys it refers to.
        /// </summary>
        public void Encode(object v, bool sharestring)
        {
            writer.Write(sharestring);
            if (!sharestring)
            {
                WriteValue(v);
                return;
            }

            shareStringList = new List<string>();
            // Reserves a 4-byte int for the size, filled in once the value's length is known.
            int sizeSeek = writer.Seek;
            writer.Write(0);
            WriteValue(v);
            int endSeek = writer.Seek;
            writer.Seek = sizeSeek;
            // The size counts only the value: with sizeSeek 1 and endSeek 15, it is 15 - 1 - 4 =
            // 10 bytes.
            writer.Write(endSeek - sizeSeek - 4);
            // Returns to the end so the table goes after the value.
            writer.Seek = endSeek;

            writer.Write7BitEncodedInt(shareStringList.Count);
            foreach (string s in shareStringList)
            {
                writer.Write(s);
            }
        }

        // 类型码, 然后是值; 整数采用变长编码
        private void WriteValue(object v)
        {
            // JsonBinary.GetTypeDesc picks the code, which is written as one byte before the
            // value.
            int type = JsonBinary.GetTypeDesc(v);
            writer.Write((byte)type);
            switch (type)
            {
                case JsonBinary.TYPE_NULL:
                    break;
                case JsonBinary.TYPE_UINT16:
                    writer.Write7BitEncodedInt((ushort)v);
                    break;
                case JsonBinary.TYPE_UINT32:
                    // The cast keeps the bits: a uint above int.MaxValue becomes negative and,
                    // like any negative int, takes 5 var-len bytes.
                    writer.Write7BitEncodedInt((int)(uint)v);
                    break;
                case JsonBinary.TYPE_UINT64:
                    writer.Write7BitEncodedInt64((long)(ulong)v);
                    break;
                case JsonBinary.TYPE_INT16:
                    // A short is widened with its sign, so -1 is written as a 5-byte var-len int.
                    writer.Write7BitEncodedInt((short)v);
                    break;
                case JsonBinary.TYPE_INT32:
                    writer.Write7BitEncodedInt((int)v);
                    break;
                case JsonBinary.TYPE_INT64:
                    writer.Write7BitEncodedInt64((long)v);
                    break;
                case JsonBinary.TYPE_STRING:
                    // Strings written here use BinaryWriter's var-len length prefix, unlike array
                    // elements.
                    writer.Write((string)v);
                    break;
                case JsonBinary.TYPE_COMMON:
                    throw new Exception(string.Format("Failed to encode type:{0}", v.GetType()));
                default:
                    // Other codes are written in their fixed-width or container form; their code
                    // was already written above.
                    WriteElement(type, v);
                    break;
            }
        }

        // 数组元素, 不带类型码; 一般对象带类型码
        private void WriteElement(int type, object v)
        {
            // Array elements come here with the array's element code and get no code of their own.
            switch (type)
            {
                case JsonBinary.TYPE_BOOLEAN:
                    writer.Write((bool)v);
                    break;
                case JsonBinary.TYPE_BYTE:
                    writer.Write((byte)v);
                    break;
                case JsonBinary.TYPE_CHAR:
                    writer.Write((ushort)(char)v);
                    break;
                case JsonBinary.TYPE_UINT16:
                    writer.Write((ushort)v);
                    break;
                case JsonBinary.TYPE_UINT32:
                    writer.Write((uint)v);
                    break;
                case JsonBinary.TYPE_UINT64:
                    writer.Write((ulong)v);
                    break;
                case JsonBinary.TYPE_SBYTE:
                    writer.Write((sbyte)v);
                    break;
                case JsonBinary.TYPE_INT16:
                    writer.Write((short)v);
                    break;
                case JsonBinary.TYPE_INT32:
                    writer.Write((int)v);
                    break;
                case JsonBinary.TYPE_INT64:
                    writer.Write((long)v);
                    break;
                case JsonBinary.TYPE_FLOAT:
                    writer.Write((float)v);
                    break;
                case JsonBinary.TYPE_FIXED_FLOAT:
                    writer.Write(((Float)v).flt_value);
                    break;
                case JsonBinary.TYPE_DOUBLE:
                    writer.Write((double)v);
                    break;
                case JsonBinary.TYPE_DECINAL:
                    writer.Write((decimal)v);
                    break;
                case JsonBinary.TYPE_STRING:
                    // Element strings carry a 2-byte UTF-8 byte count, which
                    // PacketReader.ReadString2 reads back.
                    byte[] bs = Encoding.UTF8.GetBytes((string)v);
                    writer.WriteUint16((uint)bs.Length);
                    writer.Write(bs);
                    break;
                case JsonBinary.TYPE_DBASE:
                case JsonBinary.TYPE_DBASE1:
                    WriteDbase((Dictionary<string, object>)v);
                    break;
                case JsonBinary.TYPE_INT_DICT:
                    WriteIntDictionary((Dictionary<int, object>)v);
                    break;
                case JsonBinary.TYPE_ARRAY:
                    WriteArray((IList)v);
                    break;
                default:
                    // A code not listed here falls to WriteValue, which writes the element's own
                    // code before it.
                    WriteValue(v);
                    break;
            }
        }

        // 个数; 个数为0时再写一个bool: true为空, false为null
        private bool WriteCount(ICollection c)
        {
            // Empty and null both give count 0 and are told apart by the bool: empty writes 0x00
            // 0x01, null writes 0x00 0x00.
            int count = c == null ? 0 : c.Count;
            writer.Write7BitEncodedInt(count);
            if (count == 0)
            {
                writer.Write(c != null);
            }
            // True when entries follow.
            return count > 0;
        }

        private void WriteDbase(Dictionary<string, object> dict)
        {
            if (!WriteCount(dict))
                return;

            foreach (KeyValuePair<string, object> kv in dict)
            {
                // Keys go through the share table when one is active; values carry their own type
                // codes.
                WriteShareString(kv.Key);
                WriteValue(kv.Value);
            }
        }

        private void WriteIntDictionary(Dictionary<int, object> dict)
        {
            if (!WriteCount(dict))
                return;

            foreach (KeyValuePair<int, object> kv in dict)
            {
                // Int keys are written as var-len ints.
                writer.Write7BitEncodedInt(kv.Key);
                WriteValue(kv.Value);
            }
        }

        private void WriteArray(IList list)
        {
            if (!WriteCount(list))
                return;

            Type t = list.GetType();
            // A typed array such as int[] gives its element code once and then bare elements; any
            // other IList uses the code for object.
            int atype = JsonBinary.GetTypeDesc(t.IsArray ? t.GetElementType() : typeof(object));
            writer.Write((byte)atype);
            foreach (object v in list)
            {
                WriteElement(atype, v);
            }
        }

        private void WriteShareString(string s)
        {
            if (shareStringList == null)
            {
                writer.Write(s);
                return;
            }

            // A linear search; indices follow first-seen order, matching the table Encode writes
            // after the value.
            int index = shareStringList.IndexOf(s);
            if (index < 0)
            {
                index = shareStringList.Count;
                shareStringList.Add(s);
            }
            writer.Write7BitEncodedInt(index);
        }
    }
}
