namespace Swift.Lib
{
    /// <summary>
    /// Each Write* writes the type code, then the value; WriteObject writes an array element
    /// alone, its type given once by WriteArray.
    /// </summary>
    public interface IJsonWriter
    {
        void WriteNull(object v);
        void WriteEnum(int v);
        void WriteBoolean(bool v);
        void WriteSByte(sbyte v);
        void WriteByte(byte v);
        void WriteInt16(short v);
        void WriteUInt16(ushort v);
        void WriteInt32(int v);
        void WriteUInt32(uint v);
        void WriteInt64(long v);
        void WriteUInt64(ulong v);
        void WriteSingle(float v);
        void WriteDouble(double v);
        void WriteString(string v);
        void WriteSharedString(string v);
        void WriteDictionary(int count);
        void WriteUserObject(int count);
        void WriteArray(JSONType elementType, int count);
        void WriteObject(JSONType type, object v);
    }
}
