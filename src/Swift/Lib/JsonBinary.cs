/*
 * Decodes a second tagged binary format read from a PacketReader. JsonBinary holds the one-byte
 * type tags, maps types and values to tags through a TypeCode table followed by reference checks,
 * and wraps JsonBinaryReader and JsonBinaryWriter in entry points. JsonBinaryReader first reads a
 * shared-string header, then one tagged value that can recurse into dictionaries and arrays.
 * Dictionaries and arrays store a count before their contents. A zero count followed by a bool
 * separates an empty container from null. Counts of MAX_COUNT or more are rejected.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;

namespace Swift.Lib {
    public class JsonBinary {
        /// <summary>
        /// Dictionaries and arrays with 1000 or more entries are rejected by the reader. For
        /// example, 999 is accepted and 1000 throws.
        /// </summary>
        public const int MAX_COUNT = 1000;

        // 类型
        public const int TYPE_NULL = 0;
        /// <summary>
        /// Each tag is the single signed byte that ReadValue reads before a value and ReadArray
        /// reads once per array.
        /// </summary>
        public const int TYPE_STRING = 1;
        public const int TYPE_BOOLEAN = 2;
        public const int TYPE_CHAR = 3;
        public const int TYPE_SBYTE = 4;
        public const int TYPE_BYTE = 5;
        public const int TYPE_INT16 = 6;
        public const int TYPE_UINT16 = 7;
        public const int TYPE_INT32 = 8;
        public const int TYPE_UINT32 = 9;
        public const int TYPE_INT64 = 10;
        public const int TYPE_UINT64 = 11;
        public const int TYPE_FLOAT = 12;
        public const int TYPE_DOUBLE = 13;
        public const int TYPE_DBASE = 14;
        public const int TYPE_DBASE1 = 15; // 当使用object[]数组构建字典时使用, 性能更高
        public const int TYPE_INT_DICT = 16; // 当使用object[]数组构建字典时使用, 性能更高
        public const int TYPE_ARRAY = 17;     // 一般数组
        public const int TYPE_COMMON = 18;    // 自定义对象        
        /// <summary>
        /// Tag for Float values. Only the object overload of GetTypeDesc returns it.
        /// </summary>
        public const int TYPE_FIXED_FLOAT = 19;
        public const int TYPE_DECINAL = 20;

        // 一些已知类型到typedesc的映射表
        public static int[] Code2Type;
        /// <summary>
        /// Runs before any member is used, so Code2Type is always filled when GetTypeDesc reads it.
        /// </summary>
        static JsonBinary()
        {
            // 128 slots is more than the largest TypeCode value, so indexing by any TypeCode stays
            // in range.
            Code2Type = new int[128];
            InitCode2Type();
        }

        // 一些已知类型到typedesc的映射表
        private static void InitCode2Type()
        {
            // -1 marks TypeCodes with no direct tag, such as Object, Empty, DBNull and DateTime.
            // Those go on to the reference checks in GetTypeDesc.
            for (int i = 0; i < Code2Type.Length; i++) Code2Type[i] = -1;
            Code2Type[(int)TypeCode.Boolean] = TYPE_BOOLEAN;
            Code2Type[(int)TypeCode.Char] = TYPE_CHAR;
            Code2Type[(int)TypeCode.SByte] = TYPE_SBYTE;
            Code2Type[(int)TypeCode.Byte] = TYPE_BYTE;
            Code2Type[(int)TypeCode.Int16] = TYPE_INT16;
            Code2Type[(int)TypeCode.UInt16] = TYPE_UINT16;
            Code2Type[(int)TypeCode.Int32] = TYPE_INT32;
            Code2Type[(int)TypeCode.UInt32] = TYPE_UINT32;
            Code2Type[(int)TypeCode.Int64] = TYPE_INT64;
            Code2Type[(int)TypeCode.UInt64] = TYPE_UINT64;
            Code2Type[(int)TypeCode.Single] = TYPE_FLOAT;
            Code2Type[(int)TypeCode.Double] = TYPE_DOUBLE;
            Code2Type[(int)TypeCode.Decimal] = TYPE_DECINAL;
            
            Code2Type[(int)TypeCode.String] = TYPE_STRING;
        }

        // 返回类型描述
        public static int GetTypeDesc(System.Type t)
        {
            // The table lookup answers primitives and strings first. Other types are tested in
            // order: Dbase, IList, string-keyed dictionary, int-keyed dictionary, and finally
            // TYPE_COMMON.
            int tid = (int)Type.GetTypeCode(t);
            int code = Code2Type[tid];
            if (code != -1)
                return code;

            // Dbase is tested before the dictionary checks, so it gets TYPE_DBASE even if it would
            // also match a later test.
            if (typeof(Dbase).IsAssignableFrom(t))  
                return TYPE_DBASE;          
            if (typeof(IList).IsAssignableFrom(t))
                return TYPE_ARRAY;
            if (typeof(Dictionary<string, object>).IsAssignableFrom(t))
                return TYPE_DBASE1;
            if (typeof(Dictionary<int, object>).IsAssignableFrom(t))
                return TYPE_INT_DICT;
           
            return TYPE_COMMON;
        }

        /// <summary>
        /// Value version of the lookup. For example, a boxed 5 has TypeCode.Int32 and yields
        /// TYPE_INT32.
        /// </summary>
        public static int GetTypeDesc(object v)
        {
            if (v == null)
                return TYPE_NULL;

            // 基本类型的情况
            int tid = (int)Type.GetTypeCode(v.GetType());
            int code = Code2Type[tid];
            if (code != -1)
                return code;

            // The Float test is reached only when the value's TypeCode has no table entry.
            if (v is Float) return TYPE_FIXED_FLOAT;

            // 更复杂的类型的情况
            if (v is Dbase)
                return TYPE_DBASE;
            if (v is IList)
                return TYPE_ARRAY;
            if (v is Dictionary<string, object>)
                return TYPE_DBASE1;
            if (v is Dictionary<int, object>)
                return TYPE_INT_DICT;

            return TYPE_COMMON;
        }

        // 反序列化
        public static object Deserialize(byte[] bs) {
            // Decodes the whole buffer from offset zero.
            return Deserialize(bs, 0, bs.Length);
        }


        public static object Deserialize(byte[] bs, int offset, int count) {
            return Deserialize(new PacketReader(bs, offset, count));
        }

        public static object Deserialize(PacketReader reader) {
            // Each call builds a fresh reader, so the shared-string table from one decode never
            // carries into another.
            return new JsonBinaryReader(reader).Decode();
        }

        // 反序列化
        public static T Deserialize<T>(byte[] bs)
        {
            return Deserialize<T>(bs, 0, bs.Length);
        }

        public static T Deserialize<T>(byte[] bs, int offset, int count)
        {
            return Deserialize<T>(new PacketReader(bs, offset, count));
        }

        public static T Deserialize<T>(PacketReader reader)
        {
            object result = Deserialize(reader);
            // A null result becomes default(T). Otherwise the cast is exact, so a value decoded as
            // int cannot be returned as long.
            if (result == null)
                return default(T);
            return (T)result;
        }

        // 序列化
        public static byte[] Serialize(object v, bool sharestring)
        {
            // Writes into the shared PacketWriter.CurWriter and returns the result of its ToArray.
            PacketWriter writer = PacketWriter.CurWriter;
            Serialize(writer, v, sharestring);
            return writer.ToArray();
        }

        public static void Serialize(PacketWriter writer, object v, bool sharestring)
        {     
            new JsonBinaryWriter(writer).Encode(v, sharestring);
        }
       
    }

    // 解码器
    public class JsonBinaryReader
    {
        /// <summary>
        /// Holds the read position that every helper below advances.
        /// </summary>
        private PacketReader reader;
        /// <summary>
        /// Filled by InitShareStringEnv when the header enables shared strings.
        /// </summary>
        private List<string> shareStringList = null;
        /// <summary>
        /// Chooses whether Dbase keys are read as table indexes or as inline strings.
        /// </summary>
        private bool useShareString = false;


        public JsonBinaryReader(PacketReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// The header must be read first. Calling ReadValue directly would treat the shared-string
        /// flag as a type tag.
        /// </summary>
        public object Decode()
        {
            InitShareStringEnv();            
            return ReadValue();
        }

        // 反序列化一个int字典
        private Dictionary<int, object> ReadIntDictionary()
        {
            // A zero count is followed by a bool: true returns an empty dictionary and false
            // returns null.
            uint length = reader.ReadVarLenUint32();
            if (length == 0)
            {
                bool hasNext = reader.ReadBool();
                if (hasNext)
                    return new Dictionary<int, object>();
                else
                    return null;
            }

            if (length >= JsonBinary.MAX_COUNT)
                throw new Exception("The length of dictionary is overflow");
            
            // The checked count is used as the initial capacity.
            Dictionary<int, object> dict = new Dictionary<int, object>((int)length);
            for (int i = 0; i < length; i++)
            {
                // Keys are untagged var-length ints, while values carry their own tags through
                // ReadValue.
                int key = reader.ReadVarLenInt32();
                object value = ReadValue();
                // Dictionary.Add throws if the data repeats a key.
                dict.Add(key, value);
            }
            return dict;
        }

        private Dbase ReadDbase()
        {
            uint length = reader.ReadVarLenUint32();
            if (length == 0)
            {
                bool hasNext = reader.ReadBool();
                if (hasNext)
                    return new Dbase();
                else
                    return null;
            }

            if (length >= JsonBinary.MAX_COUNT)
                throw new Exception("The length of dictionary is overflow");
            
            // The count is passed to the Dbase constructor as its size hint.
            Dbase dict = new Dbase(length);
            for (int i = 0; i < length; i++)
            {
                // Keys come from ReadShareString: either a table index or an inline string,
                // depending on the header flag.
                string key = ReadShareString();
                object value = ReadValue();
                dict.Add(key, value);
            }
            return dict;
        }

        // 反序列化一个数组
        private Array ReadArray()
        {
            uint length = reader.ReadVarLenUint32();
            if (length == 0)
            {
                bool hasNext = reader.ReadBool();
                // A present but empty array is returned as object[0] whatever its element type
                // was.
                if (hasNext)
                    return new object[0];
                else
                    return null;
            }

            if (length >= JsonBinary.MAX_COUNT)
                throw new Exception("The length of array is overflow");
          
            // One element tag follows the count. Elements of most tags are then stored without
            // tags of their own.
            int atype = reader.ReadInt8();
            switch (atype)
            {
                // Array elements use fixed-width reads. Single values in ReadValue use var-length
                // reads for the 16-, 32- and 64-bit integer tags.
                case JsonBinary.TYPE_BOOLEAN:
                    bool[] boolArr = new bool[length];
                    for (int i = 0; i < length; i++)
                    {
                        boolArr[i] = reader.ReadBool();
                    }
                    return boolArr;
                case JsonBinary.TYPE_BYTE:
                    byte[] byteArr = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        byteArr[i] = reader.ReadUint8();
                    }
                    return byteArr;
                case JsonBinary.TYPE_CHAR:
                    char[] charArr = new char[length];
                    for (int i = 0; i < length; i++)
                    {
                        charArr[i] = (char)reader.ReadUint16();
                    }
                    return charArr;
                case JsonBinary.TYPE_UINT16:
                    ushort[] ushortArr = new ushort[length];
                    for (int i = 0; i < length; i++)
                    {
                        ushortArr[i] = reader.ReadUint16();
                    }
                    return ushortArr;
                case JsonBinary.TYPE_UINT32:
                    uint[] uintArr = new uint[length];
                    for (int i = 0; i < length; i++)
                    {
                        uintArr[i] = reader.ReadUint32();
                    }
                    return uintArr;
                case JsonBinary.TYPE_UINT64:
                    ulong[] ulongArr = new ulong[length];
                    for (int i = 0; i < length; i++)
                    {
                        ulongArr[i] = reader.ReadUint64();
                    }
                    return ulongArr;
                case JsonBinary.TYPE_SBYTE:
                    sbyte[] sbyteArr = new sbyte[length];
                    for (int i = 0; i < length; i++)
                    {
                        sbyteArr[i] = reader.ReadInt8();
                    }
                    return sbyteArr;
                case JsonBinary.TYPE_INT16:
                    short[] shortArr = new short[length];
                    for (int i = 0; i < length; i++)
                    {
                        shortArr[i] = reader.ReadInt16();
                    }
                    return shortArr;
                case JsonBinary.TYPE_INT32:
                    int[] intArr = new int[length];
                    for (int i = 0; i < length; i++)
                    {
                        intArr[i] = reader.ReadInt32();
                    }
                    return intArr;
                case JsonBinary.TYPE_INT64:
                    long[] longArr = new long[length];
                    for (int i = 0; i < length; i++)
                    {
                        longArr[i] = reader.ReadInt64();
                    }
                    return longArr;
                case JsonBinary.TYPE_FLOAT:
                    float[] floatArr = new float[length];
                    for (int i = 0; i < length; i++)
                    {
                        floatArr[i] = reader.ReadFloat();
                    }
                    return floatArr;
                case JsonBinary.TYPE_FIXED_FLOAT:
                    Float[] fixFloatArr = new Float[length];
                    for (int i = 0; i < length; i++)
                    {
                        fixFloatArr[i] = reader.ReadFixedFloat();
                    }
                    return fixFloatArr;
                case JsonBinary.TYPE_DOUBLE:
                    double[] doubleArr = new double[length];
                    for (int i = 0; i < length; i++)
                    {
                        doubleArr[i] = reader.ReadDouble();
                    }
                    return doubleArr;
                case JsonBinary.TYPE_DECINAL:
                    decimal[] decArr = new decimal[length];
                    for (int i = 0; i < length; i++)
                    {
                        decArr[i] = reader.ReadDecimal();
                    }
                    return decArr;
                case JsonBinary.TYPE_STRING:
                    string[] strArr = new string[length];
                    for (int i = 0; i < length; i++)
                    {
                        // String elements use ReadString2, a different routine from the
                        // ReadVarLenString used for single string values.
                        strArr[i] = reader.ReadString2();
                    }
                    return strArr;
                // Both dictionary tags decode through ReadDbase, so both give Dbase elements.
                case JsonBinary.TYPE_DBASE: // 采用二进制格式进行编码
                case JsonBinary.TYPE_DBASE1: // 采用字段名字的方式编码
                    Dbase[] dbaseArr = new Dbase[length];
                    for (int i = 0; i < length; i++)
                    {
                        dbaseArr[i] = ReadDbase();
                    }
                    return dbaseArr;
                case JsonBinary.TYPE_INT_DICT:
                    Dictionary<int, object>[] psArr = new Dictionary<int, object>[length];
                    for (int i = 0; i < length; i++)
                    {
                        psArr[i] = ReadIntDictionary();
                    }
                    return psArr;
                // Nested arrays are read with ReadArray directly, so their elements carry no
                // leading type tag.
                case JsonBinary.TYPE_ARRAY:
                    object[] arrArr = new object[length];
                    for (int i = 0; i < length; i++)
                    {
                        arrArr[i] = ReadArray();
                    }
                    return arrArr;
                // Elements carry their own tags here, so mixed arrays come back as object[].
                case JsonBinary.TYPE_COMMON:
                    object[] comArr = new object[length];
                    for (int i = 0; i < length; i++)
                    {
                        comArr[i] = ReadValue();
                    }
                    return comArr;
            }
            // Any element tag not listed above ends decoding with an exception.
            throw new Exception(string.Format("Failed to parse type:{0}", atype));
        }

        private object ReadValue()
        {
            // Every value starts with a one-byte tag that selects how the following bytes are
            // read.
            int typeid = reader.ReadInt8();
            switch (typeid)
            {
                case JsonBinary.TYPE_NULL:
                    return null;
                case JsonBinary.TYPE_BOOLEAN:
                    return reader.ReadBool();
                case JsonBinary.TYPE_BYTE:
                    return reader.ReadUint8();
                case JsonBinary.TYPE_CHAR:
                    return (char)reader.ReadUint16();
                case JsonBinary.TYPE_UINT16:
                    // 16-bit integers are stored as var-length 32-bit values and narrowed by a
                    // cast.
                    return (ushort)reader.ReadVarLenUint32();
                case JsonBinary.TYPE_UINT32:
                    return reader.ReadVarLenUint32();
                case JsonBinary.TYPE_UINT64:
                    return reader.ReadVarLenUint64();
                case JsonBinary.TYPE_SBYTE:
                    return reader.ReadInt8();
                case JsonBinary.TYPE_INT16:
                    return (short)reader.ReadVarLenInt32();
                case JsonBinary.TYPE_INT32:
                    return reader.ReadVarLenInt32();
                case JsonBinary.TYPE_INT64:
                    return reader.ReadVarLenInt64();
                case JsonBinary.TYPE_FLOAT:
                    return reader.ReadFloat();
                case JsonBinary.TYPE_FIXED_FLOAT:
                    return reader.ReadFixedFloat();
                case JsonBinary.TYPE_DOUBLE:
                    return reader.ReadDouble();
                case JsonBinary.TYPE_DECINAL:
                    return reader.ReadDecimal();
                case JsonBinary.TYPE_STRING:
                    return reader.ReadVarLenString();
                case JsonBinary.TYPE_DBASE: // 采用二进制格式进行编码
                // Both dictionary tags decode through ReadDbase.
                case JsonBinary.TYPE_DBASE1: //　采用字段名字的方式编码
                    return ReadDbase();
                case JsonBinary.TYPE_INT_DICT:
                    return ReadIntDictionary();
                case JsonBinary.TYPE_ARRAY:
                    // TYPE_COMMON has no case here, so that tag reaching ReadValue raises the
                    // exception below.
                    return ReadArray();
            }
            throw new Exception(string.Format("Failed to parse type:{0}", typeid));
        }


        // 读取共享编码表
        private void InitShareStringEnv()
        {
            // The first byte of every stream is this flag.
            this.useShareString = reader.ReadBool();
            if (useShareString)
            {
                // The block size is the number of value bytes between here and the table. The
                // reader jumps past them, reads the table, then seeks back. For example, with a
                // block size of 40 and a position of 5, the table is read from 45 and decoding
                // resumes at 5.
                int blockSize = (int)reader.ReadUint32();
                int originalSeek = reader.Seek;
                reader.Seek += blockSize;
                int length = (int)reader.ReadVarLenUint32();
                // A var-length count above int.MaxValue turns negative after the cast and is
                // rejected here.
                if (length < 0)
                    throw new Exception("The length of share string table is overflow");
                shareStringList = new List<string>();
                for (int i = 0; i < length; i++)
                {
                    shareStringList.Add(reader.ReadString());
                }
                reader.Seek = originalSeek;
            }
        }

        private string ReadShareString()
        {
            if (useShareString)
            {
                int index = (int)reader.ReadVarLenUint32();
                // The index selects an entry in the table read by InitShareStringEnv. An index
                // past its end throws from the list indexer.
                return shareStringList[index];
            }
            else
            {
                // Without the table, keys are read as inline strings.
                return reader.ReadString();
            }        
        }
    }
}
