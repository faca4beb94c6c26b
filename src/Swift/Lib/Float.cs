namespace Swift.Lib
{
    /// <summary>
    /// The number FastJson and JsonBinary store in 32 bits.
    /// </summary>
    public struct Float
    {
        public float flt_value;

        public static Float New(int value)
        {
            return new Float { flt_value = value };
        }
    }
}
