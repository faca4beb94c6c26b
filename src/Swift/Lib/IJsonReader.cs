namespace Swift.Lib
{
    /// <summary>
    /// ReadType reads a type code; the other reads read a value without it.
    /// </summary>
    public interface IJsonReader
    {
        JSONType ReadType();
        bool ReadBoolean();
        sbyte ReadSByte();
        byte ReadByte();
        short ReadInt16();
        ushort ReadUInt16();
        int ReadInt32();
        uint ReadUInt32();
        long ReadInt64();
        ulong ReadUInt64();
        Float ReadSingle();
        string ReadString();
        string ReadSharedString();
        object ReadObject(JSONType type);
    }
}
