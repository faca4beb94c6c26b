using System.Collections.Generic;
using System.Text;

namespace TELVEREN
{
    /// <summary>
    /// Keys read from a VT100/xterm client, and the sequences that move its cursor.
    /// </summary>
    public static class Terminal
    {
        /// <summary>
        /// A plain input byte is its own value; the keys sent as escape sequences lie above the
        /// byte range.
        /// </summary>
        public enum KeyCode
        {
            NotCompleted = -1,
            NUL = 0,
            Ctrl_A = 1,
            Ctrl_D = 4,
            Ctrl_E = 5,
            Ctrl_F = 6,
            BS = 8,
            LF = 10,
            CR = 13,
            Ctrl_U = 21,
            Ctrl_W = 23,
            Esc = 27,
            Up = 0x100,
            Down,
            Left,
            Right,
            Home,
            End,
            Insert,
            Delete,
            PageUp,
            PageDown,
            F5,
        }

        public static class VT100
        {
            public const string MoveLeft = "\u001b[D";
            public const string MoveRight = "\u001b[C";
            public const string MoveLeftN = "\u001b[{0}D";
            public const string MoveRightN = "\u001b[{0}C";
            // 清除光标到行尾
            public const string ClearLine = "\u001b[K";
        }

        // ESC [ 或 ESC O 之后的部分
        private static Dictionary<string, KeyCode> sequences = new Dictionary<string, KeyCode>
        {
            { "A", KeyCode.Up },
            { "B", KeyCode.Down },
            { "C", KeyCode.Right },
            { "D", KeyCode.Left },
            { "H", KeyCode.Home },
            { "F", KeyCode.End },
            { "1~", KeyCode.Home },
            { "2~", KeyCode.Insert },
            { "3~", KeyCode.Delete },
            { "4~", KeyCode.End },
            { "5~", KeyCode.PageUp },
            { "6~", KeyCode.PageDown },
            { "15~", KeyCode.F5 },
        };

        public static bool IsCtrlKey(KeyCode code)
        {
            return code >= KeyCode.Up;
        }

        /// <summary>
        /// Reads one key at pos, moves pos past it and takes its length off len. DEL (127) is the
        /// Delete key; an escape sequence that is not known reads as NUL.
        /// </summary>
        public static KeyCode TranslateInput(byte[] buf, ref int pos, ref int len)
        {
            KeyCode code = buf[pos] == 127 ? KeyCode.Delete : (KeyCode)buf[pos];
            int n = 1;
            if (code == KeyCode.Esc)
            {
                if (len < 2)
                    return KeyCode.NotCompleted;
                if (buf[pos + 1] == '[' || buf[pos + 1] == 'O')
                {
                    n = 2;
                    while (n < len && (char.IsDigit((char)buf[pos + n]) || buf[pos + n] == ';'))
                        ++n;
                    if (n >= len)
                        return KeyCode.NotCompleted;
                    ++n;
                    if (!sequences.TryGetValue(Encoding.ASCII.GetString(buf, pos + 2, n - 2), out code))
                        code = KeyCode.NUL;
                }
            }
            pos += n;
            len -= n;
            return code;
        }
    }
}
