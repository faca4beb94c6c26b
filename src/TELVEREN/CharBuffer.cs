using System.Collections.Generic;
using System.Text;

namespace TELVEREN
{
    /// <summary>
    /// The input line as bytes in the client's charset. In its double-byte charset a byte takes
    /// one column, so a Chinese character is two bytes and two columns.
    /// </summary>
    public class CharBuffer : List<byte>
    {
        public CharBuffer()
        {
        }

        public CharBuffer(string text, Encoding encoding) : base(encoding.GetBytes(text))
        {
        }

        public int Length { get { return Count; } }

        public void InsertAt(int index, byte b)
        {
            Insert(index, b);
        }

        public void ReplaceAt(int index, byte b)
        {
            this[index] = b;
        }

        /// <summary>
        /// Keeps the bytes from 'from' up to 'to'.
        /// </summary>
        public void Trim(int from, int to)
        {
            if (to < Count)
                RemoveRange(to, Count - to);
            RemoveRange(0, from);
        }

        /// <summary>
        /// Display width of count bytes from begin; -1 means to the end.
        /// </summary>
        public int BufferWidth(int begin, int count)
        {
            return count == -1 ? Count - begin : count;
        }

        public byte[] ToRange(int begin, int count)
        {
            return GetRange(begin, count).ToArray();
        }

        public byte[] ToBytes()
        {
            return ToArray();
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(ToArray());
        }
    }
}
