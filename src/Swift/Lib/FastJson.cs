/*
 * Converts object graphs to a tagged binary form through an IJsonWriter, and back from a byte
 * buffer through an IJsonReader. A buffer is accepted only if it starts with the four-byte FourCC
 * marker. Serialization dispatches on the runtime value. Enums, dictionaries, Float values and
 * primitives each get their own writer call. Other enumerables become arrays, and any remaining
 * object becomes a key/value block of its public instance fields. Deserialization reads a type tag
 * and uses the expected .NET type to coerce numbers and pick dictionary, field-object or array
 * construction. Static fields carry per-call settings: enableValueCheck is set by each serialize
 * entry point, and defaultType and maxElementCount by each deserialize entry point before any
 * reading starts.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Swift.Lib
{
    public class FastJson
    {
        /// <summary>
        /// Marker that IsFastJson requires at the start of every buffer passed to the
        /// BinaryDeserialize overloads; a buffer shorter than these four bytes is rejected.
        /// </summary>
        public static byte[] FourCC = { (byte)'F', (byte)'J', (byte)'S', (byte)'N'};
        
        /// <summary>
        /// Fallback element type, and the target type that sends a tagged dictionary or user object
        /// to DeserializeDictionary instead of field-by-field construction.
        /// </summary>
        static System.Type objectType = typeof(System.Object);
        /// <summary>
        /// Concrete dictionary type created when the target is plain object. It is
        /// Dictionary&lt;string, object&gt; for the generic entry point and Dbase for the
        /// non-generic one.
        /// </summary>
        static System.Type defaultType;
        /// <summary>
        /// Used to test whether a target type can hold a tagged dictionary or user object as an
        /// IDictionary.
        /// </summary>
        static System.Type IDictType = typeof(IDictionary);

        // 当前反序列化数据的字节数, 数组元素个数不会超过该值
        private static int maxElementCount;

        // 是否允许自动删除为0或者为null的数据字段
        private static bool enableValueCheck;

        // 二进制序列化(写文件, 保存兼容)
        public static void BinarySerialize(string filename, object jsonOb, bool enableValueCheck = true, int capacity = 1024*1024)
        {
            // A null result happens only when jsonOb is null, and that case is turned into an
            // exception that names the file.
            byte[] data = BinarySerialize(jsonOb, enableValueCheck, capacity);
            if (data == null)
            {
                throw new Exception(string.Format("[FastJson] Failed to Serialize db to file, empty dbase! file={0}", filename));
            }

            // Any existing file is removed before the whole byte array is written in one call.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }

            File.WriteAllBytes(filename, data);   
        }

        // 二进制序列化(不写文件)
        public static byte[] BinarySerialize(object jsonOb, bool enableValueCheck = true, int capacity = 1024*1024)
        {
            // A null root produces no bytes at all rather than a null tag, which is what lets the
            // file overload detect it.
            if (jsonOb == null)
            {
                return null;
            }

            // Kept in a static field so IsDefaultValue sees the flag at every nesting depth; it
            // stays set after this call returns.
            FastJson.enableValueCheck = enableValueCheck;
            // The capacity is handed to the writer's constructor as its starting size.
            BinaryJsonWriter writer = new BinaryJsonWriter(capacity); 
            SerializeObject(jsonOb, writer);           
            return writer.GetBytes();
        }

        // 二进制反序列化(文件的泛型版本)
        public static T BinaryDeserialize<T>(string filename)
        {
            // File.ReadAllBytes throws when the file cannot be read, so failures surface as
            // exceptions here.
            byte[] rawData = File.ReadAllBytes(filename);
            if (rawData == null)
                return default(T);
            return BinaryDeserialize<T>(rawData);
        }

        // 二进制反序列化(文件的泛型)
        public static T BinaryDeserialize<T>(byte[] rawBytes)
        {
            // Set before the header check, so nested untyped dictionaries read below become
            // Dictionary<string, object>.
            defaultType = typeof(Dictionary<string, object>);
            if (!IsFastJson(rawBytes))
                return default(T);
            // DeserializeArray rejects any declared length above this value. For example, a
            // 200-byte buffer cannot declare a 201-element array.
            maxElementCount = rawBytes.Length;

            // The final cast throws if the decoded root value is not a T.
            return (T)DeserializeObject(new BinaryJsonReader(rawBytes), typeof(T));
        }

        // 二进制反序列化(文件版本)
        public static Dbase BinaryDeserialize(string filename)
        {            
            byte[] rawBytes = File.ReadAllBytes(filename);
            if (rawBytes == null)
                return null;
            return BinaryDeserialize(rawBytes);
        }

        // 二进制反序列化
        public static Dbase BinaryDeserialize(byte[] rawBytes)
        {
            // Makes every nested dictionary whose target is object come back as a Dbase, matching
            // the root type.
            defaultType = typeof(Dbase);
            if (!IsFastJson(rawBytes))
                return null;
            maxElementCount = rawBytes.Length;

            // The as-cast yields null when the root decodes to something other than a Dbase.
            return DeserializeObject(new BinaryJsonReader(rawBytes), defaultType) as Dbase;
        }

        // 序列化任何对象
        private static void SerializeObject(object jsonOb, IJsonWriter JSONWriter)
        {
            // Order matters. GetTypeCode reports an enum's underlying integer code, so the enum
            // test must run before the switch below for WriteEnum to be used.
            if (jsonOb == null)
            {
                JSONWriter.WriteNull(jsonOb);
                return;
            }
            else if (jsonOb is System.Enum)
            {
                JSONWriter.WriteEnum(Convert.ToInt32(jsonOb));
                return;
            }
            else if (jsonOb is IDictionary)
            {
                // Dictionaries are also IEnumerable, so this test must come before the default
                // case or they would be written as arrays.
                SerializeDictionary(jsonOb as IDictionary, JSONWriter);
                return;
            }
            else if (jsonOb is Float)
            {
                // A Float value is written as a single through its flt_value member.
                JSONWriter.WriteSingle(((Float)jsonOb).flt_value);
                return;
            }


            // All remaining values are chosen by TypeCode. TypeCode.Object covers collections and
            // user classes.
            System.Type type = jsonOb.GetType();
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    JSONWriter.WriteBoolean((bool)jsonOb);
                    break;
                case TypeCode.Byte:
                    JSONWriter.WriteByte((byte)jsonOb);
                    break;
                case TypeCode.DBNull:
                case TypeCode.Empty:
                    JSONWriter.WriteNull(jsonOb);
                    break;
                case TypeCode.Single:
                    JSONWriter.WriteSingle((float)jsonOb);
                    break;
                case TypeCode.Double:
                    JSONWriter.WriteDouble((double)jsonOb);
                    break;
                case TypeCode.Int16:
                    JSONWriter.WriteInt16((short)jsonOb);
                    break;
                case TypeCode.Int32:
                    JSONWriter.WriteInt32((int)jsonOb);
                    break;
                case TypeCode.Int64:
                    JSONWriter.WriteInt64((long)jsonOb);
                    break;
                case TypeCode.SByte:
                    JSONWriter.WriteSByte((sbyte)jsonOb);
                    break;
                case TypeCode.UInt16:
                    JSONWriter.WriteUInt16((ushort)jsonOb);
                    break;
                case TypeCode.UInt32:
                    JSONWriter.WriteUInt32((uint)jsonOb);
                    break;
                case TypeCode.UInt64:
                    JSONWriter.WriteUInt64((ulong)jsonOb);
                    break;
                case TypeCode.String:
                    // Strings of three or more characters go through the shared-string writer, and
                    // shorter ones are written inline. For example, "ab" is written inline and
                    // "abc" is shared.
                    if ((jsonOb as string).Length > 2)
                        JSONWriter.WriteSharedString((string)jsonOb);
                    else
                        JSONWriter.WriteString((string)jsonOb);
                    break;

                // Char, Decimal and DateTime have no writer call, so they end serialization with
                // an exception.
                case TypeCode.Char:
                case TypeCode.Decimal:
                case TypeCode.DateTime:
                    throw new Exception(string.Format("Unsupported type when Serialize Json, type={0}", type.Name));
                default:
                    // The default case is reached for TypeCode.Object. Enumerables become arrays
                    // and anything else is walked field by field.
                    if (jsonOb is System.Collections.IEnumerable)
                    {
                        SerializeArray(jsonOb as System.Collections.IEnumerable, JSONWriter);
                    }
                    else
                    {
                        SerializeUserObject(jsonOb, type, JSONWriter);
                    }
                    break;
            }
        }

        // 序列化字典对象IDictionary类型
        private static void SerializeDictionary(IDictionary dict, IJsonWriter JSONWriter)
        {
            // Entries are gathered first so the count written below excludes the skipped default
            // values.
            IDictionaryEnumerator enumer = dict.GetEnumerator();
            List<object> keys = new List<object>();
            List<object> values = new List<object>();
            while (enumer.MoveNext())
            {
                if (IsDefaultValue(enumer.Entry.Value))
                    continue;
                keys.Add(enumer.Entry.Key);
                values.Add(enumer.Entry.Value);
            }

            // Writes the count header, then alternating key and value, each through the full
            // dispatcher.
            JSONWriter.WriteDictionary(keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                SerializeObject(keys[i], JSONWriter);
                SerializeObject(values[i], JSONWriter);
            }
        }

        // 序列化数组IEnumerator类型
        private static void SerializeArray(IEnumerable arr, IJsonWriter JSONWriter)
        {
            // Elements are buffered because the count must be written before any element.
            IEnumerator enumer = arr.GetEnumerator();
            List<object> values = new List<object>();
            while (enumer.MoveNext())
            {                
                values.Add(enumer.Current);
            }

            // GetElementType returns null for anything that is not a .NET array, such as List<T>.
            // Those fall back to object, whose TypeCode maps to eJT_UserObject.
            Type etype = arr.GetType().GetElementType();
            if (etype == null)
                etype = objectType;
            JSONType atype = JSONType.eJT_UserObject;
            // 将浮点转换为定点数
            if (etype == typeof(Float))
                atype = JSONType.eJT_Single;
            else
                atype = GetJsonType(Type.GetTypeCode(etype));
            JSONWriter.WriteArray(atype, values.Count);
            // A primitive element type sends every element through WriteObject with the shared
            // tag. The user-object path instead lets each element choose its own encoding through
            // SerializeObject.
            if (atype != JSONType.eJT_UserObject)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    JSONWriter.WriteObject(atype, values[i]);
                }
            }
            else
            {
                foreach (object o in values)
                {
                    SerializeObject(o, JSONWriter);
                }
            }
        }

        // 序列化对象
        private static void SerializeUserObject(object jsonOb, Type type, IJsonWriter JSONWriter)
        {
            // GetFields with no flags returns public instance and static fields. The filter below
            // keeps only the instance ones.
            FieldInfo[] infos = type.GetFields();
            
            // 用户类型JSON放在{}里面
            List<string> keys = new List<string>();
            List<object> values = new List<object>();
            foreach (FieldInfo i in infos)
            {
                if (!i.IsPublic || i.IsStatic)
                    continue;

                string key = i.Name;
                object value = i.GetValue(jsonOb);
                // Fields whose value counts as default are left out, and the count written
                // afterwards reflects that.
                if (IsDefaultValue(value))
                    continue;
                keys.Add(key);
                values.Add(value);
            }

           
            JSONWriter.WriteUserObject(keys.Count);
            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i];
                object value = values[i];
                // Field names go through SerializeObject, so names longer than two characters use
                // the shared-string path.
                SerializeObject(key, JSONWriter);
                SerializeObject(value, JSONWriter);
            }
            
        }

        // 反序列化
        private static object DeserializeObject(IJsonReader JSONReader, Type type = null)
        {
            // The type argument is the expected target. Callers pass none for dictionary and field
            // keys, so those decode to whatever their tag says.
            switch (JSONReader.ReadType())
            {
                case JSONType.eJT_Null:
                    return null;
                case JSONType.eJT_Boolean:
                    return JSONReader.ReadBoolean();
                case JSONType.eJT_SByte:
                    return JSONReader.ReadSByte();
                case JSONType.eJT_Int16:
                    return JSONReader.ReadInt16();
                case JSONType.eJT_Int32:
                    // An Int32 tag is coerced when the target asks for it. For example, a stored 5
                    // read into a float field yields 5f, and into a Float field yields
                    // Float.New(5).
                    if (type == typeof(float))
                        return (float)JSONReader.ReadInt32();
                    else if (type == typeof(Float))
                        return Float.New(JSONReader.ReadInt32()); 
                    return JSONReader.ReadInt32();
                case JSONType.eJT_Int64:
                    return JSONReader.ReadInt64();
                case JSONType.eJT_Byte:
                    return JSONReader.ReadByte();
                case JSONType.eJT_UInt16:
                    return JSONReader.ReadUInt16();
                case JSONType.eJT_UInt32:
                    return JSONReader.ReadUInt32();
                case JSONType.eJT_UInt64:
                    return JSONReader.ReadUInt64();
                case JSONType.eJT_Single:
                case JSONType.eJT_Double:
                    // Both tags are read with ReadSingle, which yields a Float. It is unwrapped to
                    // float or widened to double when the target needs it; otherwise the Float
                    // itself is returned.
                    if (type == typeof(float))
                        return JSONReader.ReadSingle().flt_value;
                    else if (type == typeof(double))
                        return (double)JSONReader.ReadSingle().flt_value;
                    return JSONReader.ReadSingle();
                case JSONType.eJT_String:
                    return JSONReader.ReadString();
                case JSONType.eJT_SharedString:
                    return JSONReader.ReadSharedString();
                case JSONType.eJT_Array:
                    return DeserializeArray(type, JSONReader);
                case JSONType.eJT_Dictionary:
                case JSONType.eJT_UserObject:
                    // Tagged dictionaries and user objects share one path. An IDictionary or
                    // object target builds a dictionary, and any other target is filled field by
                    // field.
                    if (IDictType.IsAssignableFrom(type) || type == objectType)
                        return DeserializeDictionary(type, JSONReader);
                    else
                        return DeserializeUserObject(type, JSONReader);
                case JSONType.eJT_Enum:
                    // The stored int becomes the target enum when one is known; otherwise the raw
                    // int is returned.
                    if (type != null && type.IsEnum)
                        return Enum.ToObject(type, JSONReader.ReadInt32());
                    return JSONReader.ReadInt32();
                default:
                    throw new Exception("Unkown JSON type, type=" + type);
            }
        }

        // 反序列化字典对象
        private static object DeserializeDictionary(Type type, IJsonReader JSONReader)
        {
            Type etype = null;
            // The value type comes from the second generic argument. For example,
            // Dictionary<string, int> gives int, while non-generic types get an empty array and
            // fall back to object.
            Type[] types = type.GetGenericArguments();
            if (types != null && types.Length == 2)
            {
                etype = types[1];
            }
            else
            {
                etype = objectType;
            }
            // 如果无法识别字典类型, 则缺省使用defaultType
            if (type == objectType) type = defaultType;

            // The dictionary type needs a parameterless constructor for CreateInstance to succeed.
            IDictionary dict = System.Activator.CreateInstance(type) as IDictionary;
            int length = JSONReader.ReadInt32();
            for (int i = 0; i < length; i++)
            {
                object key = DeserializeObject(JSONReader);
                object value = DeserializeObject(JSONReader, etype);
                // IDictionary.Add throws on a duplicate key, so repeated keys in the data fail the
                // read.
                dict.Add(key, value);
            }
            return dict;
        }

        // 反序列化对象
        private static object DeserializeUserObject(Type type, IJsonReader JSONReader)
        {            
            // The target type must have a parameterless constructor.
            object obj = System.Activator.CreateInstance(type);

            int dictCount = JSONReader.ReadInt32();
            for (int i = 0; i < dictCount; i++)
            {
                string key = (string)DeserializeObject(JSONReader);
                // An unknown name gives a null field. Its value is still decoded, as object, to
                // keep the reader aligned, and then discarded.
                FieldInfo info = type.GetField(key);

                object value = null;

                if (info == null)
                {
                    value = DeserializeObject(JSONReader, objectType);
                }
                else
                {
                    value = DeserializeObject(JSONReader, info.FieldType);
                }
                if (info != null)
                {
                    // A string stored for an enum field is converted by name with Enum.Parse.
                    if (info.FieldType.IsEnum && value is string)
                    {
                        value = Enum.Parse(info.FieldType, value as string);
                    }
                    info.SetValue(obj, value);
                }
            }
            
            return obj;
        }

        // 反序列化数组
        private static object DeserializeArray(Type type, IJsonReader JSONReader)
        {
            // 数组中所有的子类型
            JSONType atype = JSONReader.ReadType();
            // 数组长度
            int length = JSONReader.ReadInt32();
            // Negative or too-large counts are rejected before anything is allocated.
            if (length < 0 || length > maxElementCount)
                throw new Exception(string.Format("The length of array is overflow, length={0}", length));

            // A List<T> is read as a T[] and handed to the list's constructor.
            bool isList = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            // The element type is T for List<T>, the element type for arrays, and null for an
            // object or other target.
            Type etype = isList ? type.GetGenericArguments()[0] : type.GetElementType();
            IList Values = null;
           
            // 创建数组对象
            if (etype != null)
            {
                // With a known element type, values collect in an ArrayList and are converted at
                // the end with ToArray(etype). For List<T> that array is passed to the list's
                // constructor.
                Values = new ArrayList();
            }
            else
            {
                // With no element type, a typed array is chosen from the tag. For example,
                // eJT_Int32 gives int[length], and composite tags give an ArrayList of object.
                switch (atype)
                {
                    case JSONType.eJT_Boolean:
                        Values = new bool[length];
                        break;
                    case JSONType.eJT_Byte:
                        Values = new byte[length];
                        break;
                    case JSONType.eJT_UInt16:
                        Values = new ushort[length];
                        break;
                    case JSONType.eJT_UInt32:
                        Values = new uint[length];
                        break;
                    case JSONType.eJT_UInt64:
                        Values = new ulong[length];
                        break;
                    case JSONType.eJT_SByte:
                        Values = new sbyte[length];
                        break;
                    case JSONType.eJT_Int16:
                        Values = new short[length];
                        break;
                    case JSONType.eJT_Int32:
                        Values = new int[length];
                        break;
                    case JSONType.eJT_Int64:
                        Values = new long[length];
                        break;
                    case JSONType.eJT_String:
                        Values = new string[length];
                        break;
                    case JSONType.eJT_Single:
                        Values = new float[length];
                        break;
                    case JSONType.eJT_Double:
                        Values = new double[length];
                        break;
                    case JSONType.eJT_Dictionary:
                    case JSONType.eJT_Array:
                    case JSONType.eJT_UserObject:
                    default:
                        Values = new ArrayList();
                        etype = objectType;
                        break;
                }
            }

            // 反序列化数组元素
            for (int i = 0; i < length; i++)
            {
                object value = null;
                // 基础数据类型
                if (atype != JSONType.eJT_UserObject)
                {
                    // Non-user-object tags are read directly with ReadObject. Only user-object
                    // elements go back through DeserializeObject with the element type.
                    value = JSONReader.ReadObject(atype);
                }
                else
                {
                    value = DeserializeObject(JSONReader, etype);
                }

                // 浮点数存储为32位定点数
                if (etype == typeof(float))
                {
                    // For float targets, ints are widened and Float values unwrapped before
                    // storing.
                    if (value is int)
                        value = (float)((int)value);
                    else if (value is Float)
                        value = ((Float)value).flt_value;
                }

                // 定点数存储为32位定点数
                if (etype == typeof(Float) && value is int)
                {
                    // An int read for a Float element type is wrapped with Float.New.
                    value = Float.New((int)value);
                }

                // 枚举类型存储为32位符号整数
                if (etype != null && etype.IsEnum)
                {
                    // Enum elements stored as integers are converted to the element enum type.
                    value = Enum.ToObject(etype, value);
                }                

                // 将反序列化的元素保存到数组中
                if (etype != null)
                    Values.Add(value);
                else
                    Values[i] = value;
            }

            // 将反序列化的值赋值给数组
            if (etype != null)
                return isList ? Activator.CreateInstance(type, (Values as ArrayList).ToArray(etype)) : (Values as ArrayList).ToArray(etype);

            // Reached only when no element type was known, so the typed array or ArrayList picked
            // from the tag is returned as-is.
            return Values;
        }

        // 检查数据是否是默认值, 需要节省内存的话将返回true
        private static bool IsDefaultValue(object value)
        {
            // 如果禁止数值检测, 从不认为是默认值
            if (!enableValueCheck)
                return false;

            // Null is never dropped, so null entries and fields are still written with a null tag.
            if (value == null)
                return false;           
      
            // 枚举类型初始化为0值枚举(入果存在)
            Type type = value.GetType();
            // An enum counts as default when it equals the zero value CreateInstance produces for
            // that enum.
            if (type.IsEnum)
            {
                object emptyv = System.Activator.CreateInstance(type);
                return value.Equals(emptyv);
            }

            switch (Type.GetTypeCode(type))
            {
                // Only false counts as a default boolean.
                case TypeCode.Boolean:
                    return value.Equals(false);
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return value.Equals(0);
                case TypeCode.Single:
                    // Floats and doubles are compared with zero of their own type.
                    return value.Equals(0.0f);                    
                case TypeCode.Double:
                    return value.Equals(0.0);
                case TypeCode.DBNull:
                case TypeCode.Empty:
                    // DBNull and Empty always count as default and are skipped.
                    return true;
                case TypeCode.String:
                    return value == null;
                case TypeCode.Object:
                    // Objects, including collections and nested dictionaries, are never skipped.
                    return false;
                default:
                    // Char, Decimal and DateTime reach this branch and raise an exception.
                    throw new Exception(string.Format("Unexpected type found in function IsDefaultValue. type={0} value={1}", type, value));
            }
        }

        // 检查rawBytes是否是有效的字典
        public static bool IsFastJson(byte[] rawBytes)
        {
            if (rawBytes == null || rawBytes.Length < FourCC.Length)
                return false;

            // Compares only the first four bytes, so trailing content does not affect the result.
            for (int i = 0; i < FourCC.Length; ++i)
            {
                if (FastJson.FourCC[i] != rawBytes[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Maps an array's element TypeCode to the tag written in its header. Object and every code
        /// not listed fall back to eJT_UserObject, which makes each element encode itself.
        /// </summary>
        private static JSONType GetJsonType(TypeCode tcode)
        {
            switch (tcode)
            {
                case TypeCode.Boolean:
                    return JSONType.eJT_Boolean;
                case TypeCode.Byte:
                    return JSONType.eJT_Byte;
                case TypeCode.UInt16:
                    return JSONType.eJT_UInt16;
                case TypeCode.UInt32:
                    return JSONType.eJT_UInt32;
                case TypeCode.UInt64:
                    return JSONType.eJT_UInt64;
                case TypeCode.SByte:
                    return JSONType.eJT_SByte;
                case TypeCode.Int16:
                    return JSONType.eJT_Int16;
                case TypeCode.Int32:
                    return JSONType.eJT_Int32;
                case TypeCode.Int64:
                    return JSONType.eJT_Int64;
                case TypeCode.String:
                    return JSONType.eJT_String;
                case TypeCode.Single:
                    return JSONType.eJT_Single;
                case TypeCode.Double:
                    return JSONType.eJT_Double;
                case TypeCode.Object:
                default:
                    return JSONType.eJT_UserObject;
            }
        }
    }

}
