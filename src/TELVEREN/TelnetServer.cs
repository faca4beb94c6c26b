/*
 * Runs a line-oriented telnet service: a listener thread accepts TCP connections and wraps each in
 * a Client that reads on its own background thread. Each Client strips telnet negotiation out of
 * received bytes in copyChars, turns the remaining bytes into key codes, and edits one command
 * line with cursor movement, horizontal scrolling, overwrite mode and history. Redraws are queued
 * as flags while a received chunk is processed, then written once as VT100 sequences after it.
 * Submitted lines are checked against a salted PBKDF2 password hash until one matches. After that,
 * lines reach the shared event handler as Command events, next to NewConnection and Disconnected;
 * Stop waits for the listener thread before closing the clients.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using Swift;
using System.Security.Cryptography;

namespace TELVEREN
{

    /// <summary>
    /// Owns the listener thread, the list of accepted clients, the password salt and hash, and the
    /// event handler that every client reports to.
    /// </summary>
    public class TelnetServer
    {
        /// <summary>
        /// NewConnection carries null text, Disconnected carries the I/O error message or an empty
        /// string, and Command carries the submitted line. The handler is invoked on each client's
        /// own thread, so calls for different clients can overlap.
        /// </summary>
        public delegate void EventHandler(Client client, ClientEvent msg, string text);
        public enum ClientEvent
        {
            NewConnection = 1,
            Disconnected = 2,
            Command = 3,
        }
        /// <summary>
        /// One connection. The constructor starts the reading thread, so the instance is live as
        /// soon as it is built. The line-editing fields below are read and written by
        /// ProcessClient's thread.
        /// </summary>
        public class Client : CommandTarget.Comm
        {
            private TelnetServer telnetServer;

            private Thread thread;
            private TcpClient tcpClient;
            /// <summary>
            /// Obtained once from tcpClient and kept after Close sets tcpClient to null; SendBytes
            /// checks tcpClient before writing to it.
            /// </summary>
            private NetworkStream stream;

            public string remoteAddress;

            /// <summary>
            /// Holds decoded data bytes between reads. A key sequence cut off at the end of one
            /// read stays at the front and is completed by the next read. Its length also caps each
            /// read, because ProcessClient asks for at most tempBuffer.Length minus the carried
            /// bytes.
            /// </summary>
            byte[] tempBuffer = new byte[256];

            // client configurations
            public string RemoteAddress { get { return remoteAddress; } }
            /// <summary>
            /// True while the server echoes typed input. It is set by the handshake, by
            /// SetOptionEcho and by the client's DO, DONT, WILL and WONT ECHO replies in copyChars;
            /// while false, no echo, cursor movement or redraw is sent.
            /// </summary>
            private bool optEcho = false;
            // Nothing typed before the password is accepted is echoed or kept in history.
            public bool OptEcho { get { return optEcho && authed; } }
            /// <summary>
            /// Sends WILL or WONT ECHO before changing the flag. The flag still changes if the send
            /// is skipped because the connection is already closed.
            /// </summary>
            public void SetOptionEcho(bool enabled)
            {
                if (enabled)
                    SendBytes(telnetYesEcho);
                else
                    SendBytes(telnetNoEcho);
                optEcho = enabled;
            }

            /// <summary>
            /// Defaults to 80x24 until the client reports its window size through NAWS. Only the
            /// width is used, through LineWidth.
            /// </summary>
            private int optTerminalWidth = 80;
            public int OptTerminalWidth { get { return optTerminalWidth; } }
            private int optTerminalHeight = 24;
            public int OptTerminalHeight { get { return optTerminalHeight; } }
            /// <summary>
            /// Replaced by a TTYPE IS subnegotiation. A value starting with 'X' swaps the Backspace
            /// and Delete handling in ProcessInput and ProcessCtrlKey.
            /// </summary>
            private string optTerminalType = "unknown";
            public string OptTerminalType { get { return optTerminalType; } }

            /// <summary>
            /// Set by the first line that passes CheckPassword. ExecuteCommand only assigns it
            /// while it is false, so it stays true for the rest of the connection.
            /// </summary>
            private bool authed = false;

            // input flags
            private enum InputFlags
            {
                /// <summary>
                /// Marks the current line as typed rather than recalled unchanged from history, so
                /// AddIntoHistory and FindInHistory do not store a recalled line again.
                /// </summary>
                InputModified = 0x1,
                /// <summary>
                /// Toggled by Insert. When set, typed bytes replace the byte under the cursor
                /// instead of shifting the rest of the line right.
                /// </summary>
                Overwrite = 0x2,
            }
            private InputFlags inputFlags = 0;

            // input control
            private List<string> history = new List<string>();
            /// <summary>
            /// History keeps at most 100 entries, dropping the oldest first. Typing stops once the
            /// cursor reaches 4096, and inserts trim the buffer back to that length.
            /// </summary>
            private int MaxCmdStringHistory = 100;
            private int MaxCmdStringLength = 4096;
            /// <summary>
            /// Index of the history entry shown by the last Up or Down. PrepareForInput resets it
            /// to history.Count, one past the newest entry, so the first Up shows the newest line.
            /// </summary>
            private int lastSearchIndex = 0;
            /// <summary>
            /// Number of valid bytes at the start of tempBuffer.
            /// </summary>
            private int tempBufferLen;
            CharBuffer charBuffer;
            /// <summary>
            /// inputCursor indexes charBuffer. beginOffset is the first buffer index shown after
            /// the prompt, which scrolls the line horizontally when it is wider than LineWidth.
            /// </summary>
            private int inputCursor;
            private int beginOffset;
            /// <summary>
            /// Last key handled by ProcessInput's switch, used to treat CR followed by LF as a
            /// single Enter. Keys routed to ProcessCtrlKey do not change it.
            /// </summary>
            private Terminal.KeyCode lastKey = Terminal.KeyCode.NUL;

            /// <summary>
            /// Columns left for the input after the prompt, keeping two spare. For example, width
            /// 80 and a 4-character prompt leave 80 - 4 - 2 = 74.
            /// </summary>
            private int LineWidth { get { return optTerminalWidth - CommandTarget.Prompt.Length - 2; } }

            /// <summary>
            /// Replaced in the constructor by a name that includes the remote endpoint, and also
            /// used as the reading thread's name.
            /// </summary>
            string Name = "telnetClient";
            public string GetName()
            {
                return Name;
            }

            /// <summary>
            /// Each thread has its own cached encoding, so the setter only changes the charset for
            /// the thread that calls it. Text a client sends from its own thread uses that thread's
            /// value.
            /// </summary>
            [ThreadStatic]
            private static Encoding ioCharset;
            /// <summary>
            /// Creates the GBK encoding on first use in each thread. It is used for all outgoing
            /// text and for turning the line buffer into strings.
            /// </summary>
            public static Encoding IoCharest
            {
                get
                {
                    if (ioCharset == null) ioCharset = Encoding.GetEncoding("gbk");
                    return ioCharset;
                }
                set { ioCharset = value; }
            }

            // special output
            private static byte[] telnetBreakResponse = { 28, IAC, WILL, TELOPT_TM, TELQUAL_IS };
            /// <summary>
            /// Fixed replies written verbatim by copyChars when the client sends BREAK, interrupt,
            /// abort output or DO TIMING-MARK, including each array's trailing zero byte.
            /// </summary>
            private static byte[] telnetInterruptResponse = { 127, IAC, WILL, TELOPT_TM, TELQUAL_IS };
            private static byte[] telnetAbortResponse = { IAC, DM, TELQUAL_IS };
            private static byte[] telnetDoTmResponse = { IAC, WILL, TELOPT_TM, TELQUAL_IS };

            /// <summary>
            /// Sent in SetupClient to ask for window size and terminal type. The matching SEND
            /// queries go out only after the client answers WILL NAWS or WILL TTYPE.
            /// </summary>
            private static byte[] telnetDoNaws = { IAC, DO, TELOPT_NAWS, TELQUAL_IS };
            private static byte[] telnetQueryNaws = { IAC, SB, TELOPT_NAWS, TELQUAL_SEND, IAC, SE, TELQUAL_IS };
            private static byte[] telnetDoTtype = { IAC, DO, TELOPT_TTYPE, TELQUAL_IS };
            private static byte[] telnetQueryTerm = { IAC, SB, TELOPT_TTYPE, TELQUAL_SEND, IAC, SE, TELQUAL_IS };

            /// <summary>
            /// WILL ECHO together with WILL SUPPRESS-GO-AHEAD is the usual telnet way to request
            /// character-at-a-time input with server-side echo, which the line editor depends on.
            /// </summary>
            private static byte[] telnetYesEcho = { IAC, WILL, TELOPT_ECHO, TELQUAL_IS };
            private static byte[] telnetYesSingle = { IAC, WILL, TELOPT_SGA, TELQUAL_IS };
            private static byte[] telnetNoEcho = { IAC, WONT, TELOPT_ECHO, TELQUAL_IS };

            /// <summary>
            /// Sent without a trailing zero byte. copyChars does not act on any reply to it beyond
            /// returning to data state.
            /// </summary>
            private static byte[] telnetAuth = { IAC, DO, TELOPT_AUTHENTICATION };


            /// <summary>
            /// The remote endpoint and stream are read first and the thread is started last, so
            /// ProcessClient runs with every field set. charBuffer is only created later, by
            /// PrepareForInput inside ProcessClient.
            /// </summary>
            public Client(TelnetServer telnetServer, TcpClient tcpClient)
            {
                remoteAddress = tcpClient.Client.RemoteEndPoint.ToString();
                this.telnetServer = telnetServer;
                this.tcpClient = tcpClient;
                stream = tcpClient.GetStream();

                Name = "telnetClient_" + remoteAddress;
                thread = ThreadUtil.NewBg(Name, ProcessClient, ThreadPriority.Normal);
                thread.Start();
            }

            /// <summary>
            /// The explicit Comm members forward to the public methods, so the command layer can
            /// write to this connection or close it.
            /// </summary>
            void CommandTarget.Comm.SendText(string text)
            {
                SendText(text);
            }

            void CommandTarget.Comm.Close()
            {
                Close();
            }

            public override string ToString()
            {
                return string.Format("TelnetClient({0})", RemoteAddress);
            }

            /// <summary>
            /// Do the handshake
            /// </summary>
            private void SetupClient()
            {
                // Echo is marked on at once so editing works before the client answers. A later
                // DONT ECHO or WONT ECHO from the client clears it again.
                SendBytes(telnetYesEcho);
                optEcho = true;
                SendBytes(telnetYesSingle);
                SendBytes(telnetDoNaws);
                SendBytes(telnetDoTtype);
                SendBytes(telnetAuth);
            }

            /// <summary>
            /// Send a prompt to the user
            /// </summary>
            private void PromptUser()
            {
                // Shows the password prompt until a password matches. Because OptEcho also stays
                // false until then, password keys are neither echoed nor stored in history.
                if (authed)
                {
                    SendText(CommandTarget.Prompt);
                }
                else
                {
                    SendText(CommandTarget.Pwd);
                }
            }

            /// <summary>
            /// Process the client input
            /// </summary>
            public void PrepareForInput()
            {
                // Resets the per-line state. Zeroing tempBufferLen does not lose bytes that follow
                // an Enter in the same read: ProcessInput keeps walking them and sets
                // tempBufferLen to the unconsumed count after its loop.
                inputFlags |= InputFlags.InputModified;
                tempBufferLen = 0;
                charBuffer = new CharBuffer();
                inputCursor = 0;
                beginOffset = 0;
                lastSearchIndex = history.Count;
            }

            /// <summary>
            /// Before authentication the line is a password attempt, and a failed attempt prints
            /// nothing before the password prompt repeats. After it, the line goes to the event
            /// handler on this thread, so a slow handler holds up this client's input.
            /// </summary>
            public void ExecuteCommand()
            {
                if (!authed)
                {
                    authed = telnetServer.CheckPassword(charBuffer.ToString(IoCharest));
                    if (authed)
                    {
                        SendText("Authed\n");
                    }
                }
                else
                    telnetServer.eventHandler(this, ClientEvent.Command, charBuffer.ToString(IoCharest));
            }

            /// <summary>
            /// First removes every byte 3 and compacts the buffer, then converts the rest key by
            /// key. Bytes of an unfinished escape sequence are shifted to the front for the next
            /// read.
            /// </summary>
            private void ProcessInput()
            {
                // Remove special characters
                int j = 0;
                // For example, the bytes 'a', 3, 'b' become 'a', 'b' and tempBufferLen becomes 2.
                for (int i = 0; i < tempBufferLen; i++)
                    if (tempBuffer[i] != 3)
                        tempBuffer[j++] = tempBuffer[i];
                tempBufferLen = j;

                int len = j;
                j = 0;
                while (len > 0)
                {
                    // TranslateInput advances j and lowers len by the bytes it consumes.
                    // NotCompleted leaves those bytes in place so the next read can finish the
                    // sequence.
                    Terminal.KeyCode ch = Terminal.TranslateInput(tempBuffer, ref j, ref len);
                    if (ch == Terminal.KeyCode.NotCompleted) break;

                    // Keys that IsCtrlKey accepts go to ProcessCtrlKey and skip the lastKey update
                    // at the end of this block.
                    if (Terminal.IsCtrlKey(ch))
                    {
                        ProcessCtrlKey(ch);
                    }
                    else
                    {
                        switch (ch)
                        {
                            // Each case that uses continue also leaves lastKey unchanged.
                            case Terminal.KeyCode.NUL:
                                continue;
                            case Terminal.KeyCode.Ctrl_A:
                                MoveCursorHome();
                                continue;
                            case Terminal.KeyCode.Ctrl_D:
                                EmptyInputCmd();
                                continue;
                            case Terminal.KeyCode.Ctrl_E:
                                MoveCursorEnd();
                                continue;
                            case Terminal.KeyCode.Ctrl_F:
                                RequestRefreshInputLine();
                                continue;
                            case Terminal.KeyCode.Ctrl_U:
                                DeleteToHead();
                                continue;
                            case Terminal.KeyCode.Ctrl_W:
                                DeleteToEnd();
                                continue;
                            case Terminal.KeyCode.LF:
                            case Terminal.KeyCode.CR:
                                // CR followed by LF submits once. A lone CR or a lone LF each
                                // submit on their own.
                                if (ch == Terminal.KeyCode.LF && lastKey == Terminal.KeyCode.CR) continue;
                                // The order matters. History is saved before PrepareForInput
                                // replaces the buffer, and the cursor goes home so the full
                                // unscrolled line is written before the newline. The command then
                                // runs, followed by the next prompt and a fresh line.
                                AddIntoHistory();
                                MoveCursorHome();
                                if (OptEcho)
                                    SendBytes(charBuffer.ToBytes());
                                SendText("\n");
                                ExecuteCommand();
                                PromptUser();
                                PrepareForInput();
                                // This uses break rather than continue, so lastKey records the CR
                                // that the following LF is compared with.
                                break;
                            case Terminal.KeyCode.BS:
                                // For terminal types starting with 'X', BS deletes forward and
                                // Delete in ProcessCtrlKey erases backward; other terminals get
                                // the reverse.
                                if (OptTerminalType.Length > 0 && OptTerminalType[0] == 'X')
                                    DeleteChar();
                                else
                                    Backspace();
                                break;
                            // Esc is ignored but still recorded in lastKey.
                            case Terminal.KeyCode.Esc:
                                break;
                            default:
                                // Any other key code is taken as one byte of text; NewCharEntered
                                // casts the key code to a byte.
                                NewCharEntered(ch);
                                break;
                        }

                        lastKey = ch;
                    }
                }
                // For example, with 10 bytes and 7 consumed (j = 7, len = 3), bytes 7 to 9 move to
                // 0 to 2 and tempBufferLen becomes 3.
                for (var i = 0; i < len; i++) tempBuffer[i] = tempBuffer[i + j];
                tempBufferLen = len;
            }

            private void ProcessCtrlKey(Terminal.KeyCode ch)
            {
                switch (ch)
                {
                    case Terminal.KeyCode.F5:
                        RequestRefreshInputLine();
                        return;
                    case Terminal.KeyCode.Up:
                        FindInHistory(-1);
                        return;
                    case Terminal.KeyCode.Down:
                        FindInHistory(1);
                        return;
                    case Terminal.KeyCode.Left:
                        // The cursor only moves within the buffer. When it falls left of the
                        // visible window, the window starts at the cursor and is redrawn;
                        // otherwise one VT100 left move is enough.
                        if (inputCursor > 0)
                        {
                            --inputCursor;
                            if (CursorTooLeft())
                            {
                                beginOffset = inputCursor;
                                RequestRedrawInputCmd();
                            }
                            else
                                SendTextWhenEcho(Terminal.VT100.MoveLeft);
                        }
                        return;
                    case Terminal.KeyCode.Right:
                        if (inputCursor < charBuffer.Length)
                        {
                            ++inputCursor;
                            if (CursorTooRight())
                            {
                                // Puts the cursor in the last visible column. For example,
                                // LineWidth 74 and cursor 74 give beginOffset 1.
                                beginOffset = inputCursor - LineWidth + 1;
                                RequestRedrawInputCmd();
                            }
                            else
                                SendTextWhenEcho(Terminal.VT100.MoveRight);
                        }
                        return;
                    case Terminal.KeyCode.PageUp:
                        FindInHistory(-1);
                        return;
                    case Terminal.KeyCode.PageDown:
                        FindInHistory(1);
                        return;
                    case Terminal.KeyCode.Insert:
                        // XOR flips the Overwrite bit and leaves InputModified as it was.
                        inputFlags ^= InputFlags.Overwrite;
                        return;
                    case Terminal.KeyCode.Delete:
                        if (OptTerminalType.Length > 0 && OptTerminalType[0] == 'X')
                            Backspace();
                        else
                            DeleteChar();
                        return;
                    case Terminal.KeyCode.Home:
                        MoveCursorHome();
                        return;
                    case Terminal.KeyCode.End:
                        MoveCursorEnd();
                        return;
                }
            }

            /// <summary>
            /// Flags gathered while one read is processed and acted on once by RedrawCmdByFlags
            /// afterwards, so several keys arriving together cause a single redraw.
            /// </summary>
            private enum RequestRedraw
            {
                RedrawInputCmd = 0x1,
                RedrawTailCmd = 0x2,
                RefreshInputLine = 0x4,
            };
            RequestRedraw requestRedraw;
            /// <summary>
            /// Moves 999 columns left to reach the start of the terminal line, reprints the prompt,
            /// moves right by the width of the visible text before the cursor, then rewrites the
            /// visible input.
            /// </summary>
            private void RefreshInputLine()
            {
                MoveCursorHorizontal(-999);
                PromptUser();
                MoveCursorHorizontal(charBuffer.BufferWidth(beginOffset, inputCursor - beginOffset));
                RedrawInputCmd();
            }

            private void NewCharEntered(Terminal.KeyCode ch)
            {
                // At 4096 the key is dropped without any output.
                if (inputCursor >= MaxCmdStringLength) return;

                inputFlags |= InputFlags.InputModified;
                // In overwrite mode the single byte is echoed while the cursor stays inside the
                // window. Past the window edge, the view scrolls one position and is redrawn.
                if ((inputFlags & InputFlags.Overwrite) != 0)
                {
                    if (inputCursor >= charBuffer.Length) charBuffer.Add((byte)ch);
                    else charBuffer.ReplaceAt(inputCursor, (byte)ch);
                    ++inputCursor;
                    if (inputCursor < beginOffset + LineWidth)
                        SendBytesWhenEcho(new byte[] { (byte)ch });
                    else
                    {
                        ++beginOffset;
                        RequestRedrawInputCmd();
                    }
                }
                else
                {
                    if (inputCursor >= charBuffer.Length) charBuffer.Add((byte)ch);
                    else charBuffer.InsertAt(inputCursor, (byte)ch);
                    ++inputCursor;
                    // Trim is used as in DeleteToEnd to keep only the first MaxCmdStringLength
                    // bytes, since an insert can push the length one past the limit.
                    if (charBuffer.Length > MaxCmdStringLength) charBuffer.Trim(0, MaxCmdStringLength);
                    // Insert mode always queues a full redraw, because every byte after the cursor
                    // has shifted one place right.
                    if (CursorTooRight()) ++beginOffset;
                    else SendTextWhenEcho(Terminal.VT100.MoveRight);
                    RequestRedrawInputCmd();
                }
            }

            private void DeleteChar()
            {
                // Removes the byte under the cursor. The cursor index stays put and the rest of
                // the line is redrawn.
                if (inputCursor >= charBuffer.Length) return;
                charBuffer.RemoveAt(inputCursor);

                RequestRedrawInputCmd();
                inputFlags |= InputFlags.InputModified;
            }

            /// <summary>
            /// When the view is not scrolled, only the terminal cursor moves back. When scrolled,
            /// it moves to the window start, the window resets to offset 0 and the line is redrawn.
            /// </summary>
            private void MoveCursorHome()
            {
                if (inputCursor > 0)
                {
                    if (beginOffset == 0)
                    {
                        MoveCursorHorizontal(-inputCursor);
                        inputCursor = 0;
                    }
                    else
                    {
                        MoveCursorHorizontal(-(inputCursor - beginOffset));
                        beginOffset = 0;
                        inputCursor = 0;
                        RequestRedrawInputCmd();
                    }
                }
            }

            /// <summary>
            /// Clears the whole line without submitting it, returning the terminal cursor to the
            /// window start first.
            /// </summary>
            private void EmptyInputCmd()
            {
                MoveCursorHorizontal(-(inputCursor - beginOffset));
                beginOffset = 0;
                inputCursor = 0;
                charBuffer.Clear();
                RequestRedrawInputCmd();

                inputFlags |= InputFlags.InputModified;
            }

            /// <summary>
            /// Keeps only the bytes from the cursor onward, which then start at index 0 with the
            /// view unscrolled.
            /// </summary>
            private void DeleteToHead()
            {
                if (inputCursor == 0) return;

                MoveCursorHorizontal(-(inputCursor - beginOffset));
                charBuffer.Trim(inputCursor, int.MaxValue);
                beginOffset = 0;
                inputCursor = 0;
                RequestRedrawInputCmd();
                inputFlags |= InputFlags.InputModified;
            }

            /// <summary>
            /// Keeps only the bytes before the cursor. The cursor does not move and the cleared
            /// tail is erased by the redraw's padding.
            /// </summary>
            private void DeleteToEnd()
            {
                if (charBuffer.Length <= inputCursor) return;

                charBuffer.Trim(0, inputCursor);
                RequestRedrawInputCmd();
                inputFlags |= InputFlags.InputModified;
            }

            private void MoveCursorEnd()
            {
                if (inputCursor >= charBuffer.Length) return;

                // prevOffset is the cursor's current column measured from the window start, used
                // to work out how far the terminal cursor must travel.
                var prevOffset = charBuffer.BufferWidth(beginOffset, inputCursor - beginOffset);
                // try to find an offset for whole line visible
                if (charBuffer.BufferWidth(0, -1) >= LineWidth)
                {
                    // When the line is at least LineWidth wide, the window starts at the first
                    // index whose remaining text fits in LineWidth; shorter lines are shown from
                    // index 0.
                    for (int i = 0; i < charBuffer.Length; ++i)
                    {
                        if (charBuffer.BufferWidth(i, -1) <= LineWidth)
                        {
                            beginOffset = i;
                            break;
                        }
                    }
                }
                else beginOffset = 0;
                var offset = charBuffer.BufferWidth(beginOffset, -1);
                MoveCursorHorizontal(offset - prevOffset);
                inputCursor = charBuffer.Length;
                RequestRedrawInputCmd();
            }

            private void AddIntoHistory()
            {
                // Skips storing when echo is off, which covers password input, and also skips
                // empty lines and lines recalled without change. Only a repeat of the newest entry
                // is dropped: "ls", "ls" stores one entry, but "ls", "pwd", "ls" stores three.
                if (!OptEcho) return;
                if (charBuffer.Length == 0) return;
                if ((inputFlags & InputFlags.InputModified) == 0) return;

                string ns = charBuffer.ToString(IoCharest);
                if (history.Count == 0 || history[history.Count - 1] != ns)
                {
                    history.Add(ns);
                    if (history.Count > MaxCmdStringHistory)
                    {
                        history.RemoveAt(0);
                    }
                }
            }

            private void RedrawCmdByFlags()
            {
                // RefreshInputLine already rewrites the input, so it clears every flag. Otherwise
                // the input redraw runs before the tail redraw.
                if ((requestRedraw & RequestRedraw.RefreshInputLine) != 0)
                {
                    RefreshInputLine();
                    requestRedraw = 0;
                }
                if ((requestRedraw & RequestRedraw.RedrawInputCmd) != 0)
                {
                    RedrawInputCmd();
                    requestRedraw &= ~RequestRedraw.RedrawInputCmd;
                }
                if ((requestRedraw & RequestRedraw.RedrawTailCmd) != 0)
                {
                    RedrawTailCmd();
                    requestRedraw &= ~RequestRedraw.RedrawTailCmd;
                }
            }

            /// <summary>
            /// Moves to the window start, writes up to LineWidth bytes, then pads with spaces to
            /// erase older text and moves back to the cursor column. For example, with the cursor 3
            /// past the window start, 5 visible bytes and LineWidth 10: left 3, write 5, pad 5,
            /// then left 7 ends back at column 3.
            /// </summary>
            private void RedrawInputCmd()
            {
                if (!OptEcho) return;

                int offset = 0;
                if (inputCursor != beginOffset)
                {
                    SendText(string.Format(Terminal.VT100.MoveLeftN,
                        inputCursor - beginOffset));
                    offset = -(inputCursor - beginOffset);
                }

                int outputWidth = charBuffer.Length - beginOffset;
                if (outputWidth > LineWidth)
                    outputWidth = LineWidth;
                SendBytes(charBuffer.ToRange(beginOffset, outputWidth));
                offset += outputWidth;

                for (int i = charBuffer.Length - beginOffset; i < LineWidth; ++i)
                {
                    SendText(" ");
                    ++offset;
                }
                if (offset != 0)
                    MoveCursorHorizontal(-offset);
            }

            private void RedrawTailCmd()
            {
                if (!OptEcho) return;

                if (inputCursor >= charBuffer.Length)
                {
                    SendText(Terminal.VT100.ClearLine);
                    SendText(" ");
                    MoveCursorHorizontal(-1);
                }
                else
                {
                    SendText(" ");
                    MoveCursorHorizontal(charBuffer.BufferWidth(inputCursor, -1) -
                        charBuffer.BufferWidth(charBuffer.Length, -1) - 1);
                }
            }

            private void RequestRedrawInputCmd()
            {
                requestRedraw |= RequestRedraw.RedrawInputCmd;
            }

            private void RequestRedrawTailCmd()
            {
                requestRedraw |= RequestRedraw.RedrawTailCmd;
            }

            private void RequestRefreshInputLine()
            {
                requestRedraw |= RequestRedraw.RefreshInputLine;
            }

            /// <summary>
            /// Does nothing while echo is off or history is empty. A line that was typed is saved
            /// first and the search restarts from the newest end, so the typed text is not lost.
            /// </summary>
            private void FindInHistory(int direction)
            {
                if (!OptEcho) return;
                if (history.Count == 0) return;

                if ((inputFlags & InputFlags.InputModified) != 0 && charBuffer.Length > 0)
                {
                    AddIntoHistory();
                    lastSearchIndex = history.Count;
                }

                // The index wraps around. With 3 entries and index 0, Up gives -1 and becomes 2;
                // with index 2, Down gives 3 and becomes 0.
                lastSearchIndex += direction;
                if (lastSearchIndex < 0) lastSearchIndex = history.Count - 1;
                if (lastSearchIndex >= history.Count) lastSearchIndex = 0;

                var isAtEnd = inputCursor >= charBuffer.Length;
                string ns = history[lastSearchIndex];
                charBuffer = new CharBuffer(ns, IoCharest);
                inputFlags &= ~InputFlags.InputModified;
                // The cursor keeps its index unless it was at the end or is now past the recalled
                // line's end, in which case it moves to the new end.
                if (isAtEnd || inputCursor >= charBuffer.Length)
                    inputCursor = charBuffer.Length;

                RequestRefreshInputLine();
            }

            private void Backspace()
            {
                // If the cursor moves left of the window, the window follows it. Otherwise only
                // the terminal cursor steps left, and the redraw fills in the shifted text.
                if (inputCursor == 0) return;
                charBuffer.RemoveAt(inputCursor - 1);
                --inputCursor;
                if (inputCursor < beginOffset)
                    beginOffset = inputCursor;
                else
                    MoveCursorHorizontal(-1);

                RequestRedrawInputCmd();
                inputFlags |= InputFlags.InputModified;
            }

            /// <summary>
            /// Negative n moves left and positive n moves right, using the VT100 formats. Zero
            /// sends nothing, and nothing is sent while echo is off.
            /// </summary>
            private void MoveCursorHorizontal(int n)
            {
                if (n == 0) return;
                string cmd;
                if (n < 0) cmd = string.Format(Terminal.VT100.MoveLeftN, -n);
                else cmd = string.Format(Terminal.VT100.MoveRightN, n);
                SendTextWhenEcho(cmd);
            }

            private bool CursorTooRight()
            {
                return inputCursor >= beginOffset + LineWidth;
            }

            private bool CursorTooLeft()
            {
                return inputCursor < beginOffset;
            }

            private void SendBytesWhenEcho(byte[] bs)
            {
                if (!OptEcho) return;
                SendBytes(bs);
            }

            private void SendTextWhenEcho(string text)
            {
                if (!OptEcho) return;
                SendText(text);
            }

            public void SendText(string text)
            {
                // Every newline is sent as CR LF, which telnet clients expect for a line break.
                text = text.Replace("\n", "\r\n");
                SendRawText(text);
            }

            public void SendFormat(string format, params object[] args)
            {
                string text = string.Format(format, args);
                SendText(text);
            }

            private void SendRawText(string text)
            {
                // Encodes with the calling thread's IoCharest.
                byte[] bs = IoCharest.GetBytes(text);
                SendBytes(bs);
            }

            private void SendBytes(byte[] data)
            {
                // Writes are silently dropped once the connection is closed or tcpClient is null.
                // Exceptions from Write reach the caller; inside ProcessClient, its catch ends the
                // session.
                if (tcpClient == null || !tcpClient.Connected) return;
                stream.Write(data, 0, data.Length);
            }

            /// <summary>
            /// Closing the socket ends the blocking Read in ProcessClient, which lets the join
            /// finish. Joining is skipped on the client's own thread, because waiting for itself
            /// would never return.
            /// </summary>
            public void Close()
            {
                if (tcpClient == null) return;
                tcpClient.Close();
                tcpClient = null;

                if (Thread.CurrentThread == thread)
                    return;
                thread.Join();
            }

            /// <summary>
            /// Thread processing the user input
            /// </summary>
            public void ProcessClient()
            {
                // Raised before anything is sent, on this client's thread.
                telnetServer.eventHandler(this, ClientEvent.NewConnection, null);

                string remark = "";
                try
                {
                    SendText("Welcome to TELVEREN telnet server.\n");

                    // Received bytes go to a separate buffer because copyChars drops telnet
                    // commands while copying. The surviving data bytes are appended after any
                    // bytes carried over in tempBuffer.
                    byte[] recvBuffer = new byte[tempBuffer.Length];

                    SetupClient();
                    PromptUser();
                    PrepareForInput();

                    int offset = tempBufferLen;
                    int recvLen;
                    // The read size is limited to tempBuffer's free space, and copyChars writes at
                    // most one byte per received byte, so it cannot overrun the buffer.
                    // requestStop is only checked after a read returns, so an idle client waits
                    // until Stop closes it.
                    while ((recvLen = stream.Read(recvBuffer, 0, tempBuffer.Length - offset)) > 0
                        && !telnetServer.requestStop)
                    {
                        // copied is zero when the whole read was telnet negotiation.
                        int copied = copyChars(tempBuffer, offset, recvBuffer, recvLen);
                        tempBufferLen += copied;

                        ProcessInput();
                        // Bytes of an unfinished key wait at the head of tempBuffer.
                        offset = tempBufferLen;
                        // A command may have closed the connection from this thread. Close returns
                        // early there, and this check ends the loop.
                        if (tcpClient == null || !tcpClient.Connected) break;
                        RedrawCmdByFlags();
                    }
                }
                catch (Exception e)
                {
                    // Socket and I/O errors count as a normal disconnect, and their message
                    // becomes the Disconnected text. Any other exception is logged.
                    if (e is System.IO.IOException || e is System.Net.Sockets.SocketException)
                    {
                        remark = e.Message;
                    }
                    else
                        LogManager.Instance.Error(e);
                }
                finally
                {
                    // Disconnected is raised on every exit path, with an empty remark when the
                    // loop ended because the read returned zero or a stop was requested.
                    telnetServer.eventHandler(this, ClientEvent.Disconnected, remark);
                    try
                    {
                        // tcpClient is already null here if Close ran first.
                        if (tcpClient != null) tcpClient.Close();
                    }
                    catch (Exception e)
                    {
                        LogManager.Instance.Exception(e);
                    }
                }
            }

            #region IAC
            /// <summary>
            /// Telnet command bytes. copyChars reacts only to IAC, DO, DONT, WILL, WONT, BREAK, IP,
            /// AYT, AO, SB and SE.
            /// </summary>
            private const byte IAC = 255;
            private const byte DONT = 254;
            private const byte DO = 253;
            private const byte WONT = 252;
            private const byte WILL = 251;
            private const byte SB = 250;
            private const byte GA = 249;
            private const byte EL = 248;
            private const byte EC = 247;
            private const byte AYT = 246;
            private const byte AO = 245;
            private const byte IP = 244;
            private const byte BREAK = 243;
            private const byte DM = 242;
            private const byte NOP = 241;
            private const byte SE = 240;
            private const byte EOR = 239;
            private const byte ABORT = 238;
            private const byte SUSP = 237;
            private const byte xEOF = 236;

            /* telopt */
            private const byte TELOPT_BINARY = 0;
            private const byte TELOPT_ECHO = 1;
            private const byte TELOPT_RCP = 2;
            private const byte TELOPT_SGA = 3;
            private const byte TELOPT_NAMS = 4;
            private const byte TELOPT_STATUS = 5;
            private const byte TELOPT_TM = 6;
            private const byte TELOPT_RCTE = 7;
            private const byte TELOPT_NAOL = 8;
            private const byte TELOPT_NAOP = 9;
            private const byte TELOPT_NAOCRD = 10;
            private const byte TELOPT_NAOHTS = 11;
            private const byte TELOPT_NAOHTD = 12;
            private const byte TELOPT_NAOFFD = 13;
            private const byte TELOPT_NAOVTS = 14;
            private const byte TELOPT_NAOVTD = 15;
            private const byte TELOPT_NAOLFD = 16;
            private const byte TELOPT_XASCII = 17;
            private const byte TELOPT_LOGOUT = 18;
            private const byte TELOPT_BM = 19;
            private const byte TELOPT_DET = 20;
            private const byte TELOPT_SUPDUP = 21;
            private const byte TELOPT_SUPDUPOUTPUT = 22;
            private const byte TELOPT_SNDLOC = 23;
            private const byte TELOPT_TTYPE = 24;
            private const byte TELOPT_EOR = 25;
            private const byte TELOPT_TUID = 26;
            private const byte TELOPT_OUTMRK = 27;
            private const byte TELOPT_TTYLOC = 28;
            private const byte TELOPT_3270REGIME = 29;
            private const byte TELOPT_X3PAD = 30;
            private const byte TELOPT_NAWS = 31;
            private const byte TELOPT_TSPEED = 32;
            private const byte TELOPT_LFLOW = 33;
            private const byte TELOPT_LINEMODE = 34;
            private const byte TELOPT_XDISPLOC = 35;
            private const byte TELOPT_OLD_ENVIRON = 36;
            private const byte TELOPT_AUTHENTICATION = 37;
            private const byte TELOPT_ENCRYPT = 38;
            private const byte TELOPT_NEW_ENVIRON = 39;
            private const byte TELOPT_EXOPL = 255;

            private const byte TELQUAL_IS = 0;
            private const byte TELQUAL_SEND = 1;

            /// <summary>
            /// Parser state kept between reads, so a command split across two reads is still parsed
            /// correctly.
            /// </summary>
            private State state = State.TS_DATA;
            const int MaxSubOptionLength = 64;
            /// <summary>
            /// Holds up to 64 bytes of a subnegotiation; further bytes are dropped.
            /// </summary>
            private byte[] subOption = new byte[MaxSubOptionLength];
            private int subPos = 0;

            public enum State
            {
                TS_DATA,
                TS_IAC,
                TS_WILL,
                TS_WONT,
                TS_DO,
                TS_DONT,
                TS_SB,
                TS_SB_IAC
            }

            /// <summary>
            /// Copies data bytes from `from` into `to` starting at begin, consumes telnet commands
            /// and subnegotiations, and returns the number of data bytes written.
            /// </summary>
            private int copyChars(byte[] to, int begin, byte[] from, int fromLen)
            {
                int nextChar = begin;
                for (int i = 0; i < fromLen; i++)
                {
                    switch (state)
                    {
                        case State.TS_DATA:
                            {
                                byte dat = from[i];
                                if (dat != IAC)
                                {
                                    to[nextChar++] = from[i];
                                    break;
                                }

                                state = State.TS_IAC;
                                break;
                            }
                        case State.TS_IAC:
                            switch (from[i])
                            {
                                // A doubled IAC stands for a literal 255. For example, 'a', 255,
                                // 255, 'b' writes 'a', 255, 'b' and returns 3.
                                case IAC:
                                    to[nextChar++] = IAC;
                                    state = State.TS_DATA;
                                    break;
                                case DO:
                                    state = State.TS_DO;
                                    break;
                                case DONT:
                                    state = State.TS_DONT;
                                    break;
                                case WILL:
                                    state = State.TS_WILL;
                                    break;
                                case WONT:
                                    state = State.TS_WONT;
                                    break;
                                case BREAK:
                                    SendBytes(telnetBreakResponse);
                                    state = State.TS_DATA;
                                    break;
                                case IP:   // Interrupt
                                    SendBytes(telnetInterruptResponse);
                                    state = State.TS_DATA;
                                    break;
                                case AYT:
                                    SendRawText("\n[-Yes-] \n");
                                    state = State.TS_DATA;
                                    break;
                                case AO:
                                    SendBytes(telnetAbortResponse);
                                    state = State.TS_DATA;
                                    break;
                                case SB:
                                    state = State.TS_SB;
                                    subPos = 0;
                                    break;
                                case SE:
                                default:
                                    state = State.TS_DATA;
                                    break;
                            }
                            break;
                        // DO TIMING-MARK is answered with WILL TIMING-MARK, and DO ECHO turns
                        // server echo on. Other DO options are ignored.
                        case State.TS_DO:
                            if (from[i] == TELOPT_TM)   // DO TM
                            {
                                SendBytes(telnetDoTmResponse);
                            }
                            else if (from[i] == TELOPT_ECHO)    // DO ECHO
                            {
                                optEcho = true;
                            }
                            state = State.TS_DATA;
                            break;
                        // WILL TTYPE and WILL NAWS trigger the matching SEND query. A client
                        // offering WILL ECHO turns server echo off.
                        case State.TS_WILL:
                            if (from[i] == TELOPT_TTYPE)
                            {
                                SendBytes(telnetQueryTerm);
                            }
                            else if (from[i] == TELOPT_NAWS)
                            {
                                SendBytes(telnetQueryNaws);
                            }
                            state = State.TS_DATA;
                            if (from[i] == TELOPT_ECHO)
                            {
                                optEcho = false;
                            }
                            break;
                        case State.TS_WONT:
                            state = State.TS_DATA;
                            if (from[i] == TELOPT_ECHO)
                            {
                                optEcho = false;
                            }
                            break;
                        case State.TS_DONT:
                            state = State.TS_DATA;
                            if (from[i] == TELOPT_ECHO)
                            {
                                optEcho = false;
                            }
                            break;
                        case State.TS_SB:
                            // Bytes are gathered until an IAC, which may either escape a literal
                            // 255 or end the subnegotiation.
                            if (from[i] == IAC)
                            {
                                state = State.TS_SB_IAC;
                            }
                            else if (subPos < MaxSubOptionLength)
                            {
                                subOption[subPos++] = from[i];
                            }
                            break;
                        case State.TS_SB_IAC:
                            // Inside a subnegotiation, IAC IAC stores a literal 255. IAC SE ends
                            // it, and any other byte is re-read as a command with --i, abandoning
                            // the subnegotiation.
                            if (from[i] == IAC)
                            {
                                if (subPos >= MaxSubOptionLength)
                                    break;
                                subOption[subPos++] = IAC;
                                state = State.TS_SB;
                            }
                            else if (from[i] == SE)
                            {
                                if (subPos < MaxSubOptionLength)
                                    subOption[subPos] = 0;
                                // TTYPE IS: the bytes after the two header bytes are decoded as
                                // UTF-8 into the terminal type. For example, 24, 0, 'X', 'T', 'E',
                                // 'R', 'M' gives "XTERM".
                                if (subPos >= 2 && subOption[0] == TELOPT_TTYPE && subOption[1] == TELQUAL_IS)
                                {
                                    byte[] subOption2 = new byte[subPos - 2];
                                    Array.Copy(subOption, 2, subOption2, 0, subPos - 2);
                                    optTerminalType = Encoding.UTF8.GetString(subOption2);
                                }
                                else if (subPos >= 5 && subOption[0] == TELOPT_NAWS)
                                {
                                    // NAWS sends width and height as big-endian 16-bit values. For
                                    // example, 31, 0, 120, 0, 40 gives 120 columns and 40 rows.
                                    optTerminalWidth = (subOption[1] << 8) + subOption[2];
                                    optTerminalHeight = (subOption[3] << 8) + subOption[4];
                                }
                                state = State.TS_DATA;
                            }
                            else
                            {
                                // handle this byte again as a command following IAC
                                state = State.TS_IAC;
                                --i;
                            }
                            break;
                    }
                }
                return nextChar - begin;
            }

            #endregion IAC
        }

        /// <summary>
        /// Shared by every client and called on each client's own thread.
        /// </summary>
        private EventHandler eventHandler;
        private Thread thread;
        /// <summary>
        /// Read by the listener loop after every poll and by each client's read loop after every
        /// read.
        /// </summary>
        private bool requestStop;
        private int port;
        private List<Client> clientList;

        /// <summary>
        /// PBKDF2 with 10000 iterations, a 16-byte random salt and a 32-byte result; only the salt
        /// and hash are stored.
        /// </summary>
        const int PasswordIterations = 10000;
        byte[] passwordSalt;
        byte[] passwordHash;
        public TelnetServer(EventHandler eventHandler, int port)
        {
            this.eventHandler = eventHandler;
            this.thread = null;
            this.requestStop = false;
            this.port = port;

            // Gives CheckPassword a hash to compare against before any later SetPassword call.
            SetPassword("<telnet-password>");
        }

        public void SetPassword(string password)
        {
            // Each call draws a new salt, so setting the same password twice stores different
            // hashes. The change affects checks by every client from then on.
            byte[] salt = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(salt);
            passwordSalt = salt;
            passwordHash = HashPassword(password, salt);
        }

        private static byte[] HashPassword(string password, byte[] salt)
        {
            // The password string is turned into bytes with Encoding.Default inside HashPassword.
            // Both SetPassword and CheckPassword go through this method, so a given string is
            // encoded the same way both times.
            byte[] raw = Encoding.Default.GetBytes(password);
            using (var kdf = new Rfc2898DeriveBytes(raw, salt, PasswordIterations))
                return kdf.GetBytes(32);
        }

        public bool CheckPassword(string password)
        {
            // Rehashes the attempt with the stored salt and compares byte by byte, returning false
            // at the first mismatch.
            byte[] ss = HashPassword(password, passwordSalt);
            if (ss.Length != passwordHash.Length) return false;
            for (int i = 0; i < ss.Length; ++i)
                if (ss[i] != passwordHash[i]) return false;
            return true;
        }

        public bool Start()
        {
            // Returns false while the listener thread is already running. Each successful start
            // creates a fresh client list.
            if (thread != null)
                return false;

            clientList = new List<Client>();
            requestStop = false;
            thread = ThreadUtil.NewBg("TelnetServer", Service, ThreadPriority.Normal);
            thread.Start();
            return true;
        }

        public bool Stop()
        {
            if (thread == null)
                return false;

            // The listener thread ends before the client list is touched.
            requestStop = true;
            // Join can take up to one poll interval of half a second. Each client's Close then
            // waits for that client's reading thread to end.
            thread.Join();

            foreach (var c in clientList)
                c.Close();
            clientList.Clear();
            clientList = null;

            thread = null;
            return true;
        }

        public void Service()
        {
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                // ReuseAddress is set before Start, so the port can be bound again soon after a
                // previous listener closes.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                listener.Start();
                while (!requestStop)
                {
                    // The poll timeout is 500000 microseconds (half a second), so requestStop is
                    // noticed without blocking in Accept. A read-ready listening socket means a
                    // connection is waiting.
                    if (listener.Server.Poll(500000, SelectMode.SelectRead))
                    {
                        TcpClient tcpClient = listener.AcceptTcpClient();
                        // The Client constructor starts the connection's thread before it is added
                        // to the list.
                        Client thClient = new Client(this, tcpClient);
                        clientList.Add(thClient);
                    }
                }
            }
            catch (SocketException se)
            {
                // Any exception ends the listening loop. It is logged here, and the finally block
                // stops the listener.
                LogManager.Instance.Exception(se);
            }
            catch (Exception e)
            {
                LogManager.Instance.Exception(e);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
