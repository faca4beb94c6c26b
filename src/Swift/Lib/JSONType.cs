/*
 * One-byte type codes written before each value; a code's value is its position, eJT_Null being 0,
 * so the order fixes the format.
 */
namespace Swift.Lib
{
    // FastJson的类型码
    public enum JSONType : byte
    {
        eJT_Null,
        eJT_Boolean,
        eJT_SByte,
        eJT_Int16,
        eJT_Int32,
        eJT_Int64,
        eJT_Byte,
        eJT_UInt16,
        eJT_UInt32,
        eJT_UInt64,
        eJT_Single,
        eJT_Double,
        eJT_String,
        eJT_SharedString,
        eJT_Array,
        eJT_Dictionary,
        eJT_UserObject,
        eJT_Enum,
    }
}
