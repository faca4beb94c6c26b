/*
 * Runs one framed TCP RPC connection over an asynchronous socket and keeps a static registry of
 * live connections. Outgoing messages are serialized, compressed when large, framed as sync bytes,
 * cookie, control byte, optional message ID and a 16-bit body length, then queued so at most one
 * SendAsync is in flight; bodies too big for one packet become a prepare packet plus chunk
 * packets. Incoming bytes fill a sliding window that a three-state parser cuts into packets,
 * handling reserved IDs itself and passing the rest to static callbacks. A shared background
 * thread sends keep-alive requests and closes silent peers, and every close path goes through
 * DoDispose.
 */
using System;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using Swift.Lib;

namespace Swift
{
    /// <summary>
    /// RPC连接。
    /// 约定:No1要求为 0x4D ('M')
    /// No2要求为 0x5A ('Z')
    /// No3为调用序列码
    /// No4为控制位
    /// No5为调用的MsgID
    /// No6为body长度1
    /// No7为body长度2，body长度，如果是答复则是 No5、6、7为答复codeSeq (0-65535) ，body
    /// </summary>
    public class RpcConnection
    {
        /// <summary>
        /// Assigned once by the socket constructor from GetNextConnID and used as the key in
        /// allConn; a connection built from a socket never gets 0.
        /// </summary>
        public int ConnID { get; protected set; }
        public IPEndPoint LocalAddr { get; protected set; }
        public IPEndPoint RemoteAddr { get; protected set; }

        /// <summary>
        /// Set true only at the end of the socket constructor and false in DoDispose; send and
        /// receive paths check it, and DoDispose uses it so teardown runs once.
        /// </summary>
        private bool isConnected = false;
        public bool IsConnected 
        { 
            get { return isConnected; }
            protected set { isConnected = value; }
        }

        /// <summary>
        /// Bit flags from ATTRIB_KEEP_ALIVE and ATTRIB_DEBUG_CLIENT; the constructor sets the
        /// keep-alive bit, and the debug bit turns on hex dumps of every packet sent and received.
        /// </summary>
        public int Attrib; //连接属性
        /// <summary>
        /// Returns the reason recorded by DoDispose, or the empty string while the connection has
        /// not been closed.
        /// </summary>
        public string GetLastDisposeDesc() 
        { 
            return disposeDesc; 
        }
        /// <summary>
        /// Zero means no keep-alive request has gone out yet; KeepAlive uses that to send its first
        /// request only after receiving is enabled.
        /// </summary>
        public int LastSendKeepAliveTick = 0; //最近一次发送KeepAlive的时刻
        /// <summary>
        /// Seeded when the first keep-alive request goes out and refreshed when a response arrives;
        /// KeepAlive declares the connection dead once the current tick is more than
        /// NETWORK_DEAD_TIME past it.
        /// </summary>
        public int LastRecvKeepAliveRespTick = 0; //最近一次收到KeepAliveResponse的时刻
        /// <summary>
        /// Seeded in InitKeepAlive and refreshed each time the peer sends a keep-alive request.
        /// </summary>
        public int LastRecvKeepAliveTick = 0; //最近一次收到KeepAlive请求的时刻
        /// <summary>
        /// One background thread shared by all connections, created at most once by SetKeepAlive.
        /// </summary>
        private static Thread scanThread; //扫描线程
        #region "static member"
        public const int ATTRIB_KEEP_ALIVE = 0x01; //是否保持KeepAlive
        public const int ATTRIB_DEBUG_CLIENT = 0x02; //是否打印调试信息

        /// <summary>
        /// Every packet must start with these two bytes in this order; the parser closes the
        /// connection when either does not match.
        /// </summary>
        public const byte SYN_CODE1 = 77; // 同步消息头
        public const byte SYN_CODE2 = 90;

        /// <summary>
        /// Used for both the send and receive limits when a caller passes zero or a negative value;
        /// larger requested limits are capped at ALLOWED_MAX_PACKET_LEN.
        /// </summary>
        public const int DEFAULT_MAX_PACKET_LEN = 8 * 1024; //一个数据包最大的长度:2^13
        public const int ALLOWED_MAX_PACKET_LEN = 64 * 1024; //一个数据包最大的长度:2^16 = 65536
        /// <summary>
        /// Limit on a whole message body: longer outgoing bodies are dropped, longer multi-packet
        /// totals are refused, and decompression output is capped at this size.
        /// </summary>
        public const int MAX_BODY_LEN = 1024 * 1024; //数据体最大的长度:2^20

        public const int INVALID_CONNECTION_ID = -1;

        //预留的MsgID
        private const ushort RESERVED_CMD_BEGIN = 65435;
        /// <summary>
        /// Message IDs from RESERVED_CMD_BEGIN upward are handled inside the connection and never
        /// reach OnMsgArrived.
        /// </summary>
        private const ushort RESERVED_CMD_PREPARE_MULTI_PACKET = 65435;
        private const ushort RESERVED_CMD_SEND_MULTI_PACKET = 65436;
        private const ushort RESERVED_CMD_KEEP_ALIVE_REQ = 65437;
        private const ushort RESERVED_CMD_KEEP_ALIVE_RESP = 65438;

        /// <summary>
        /// Incremented before use, so the first connection gets ID 2.
        /// </summary>
        private static int connectionIdSeed = 1;

        /// <summary>
        /// Create refuses new connections once allConn holds this many.
        /// </summary>
        public static int MAX_CONNECTION = 100;    //服务器所允许的最大连接数
        /// <summary>
        /// Registry of live connections keyed by ConnID; every access locks the dictionary itself,
        /// and the keep-alive scan iterates over a copy.
        /// </summary>
        public static Dictionary<int, RpcConnection> allConn = new Dictionary<int, RpcConnection>(); //当前所有连接

        /// <summary>
        /// Seconds between keep-alive scans, since DoScan multiplies it by 1000 for Thread.Sleep.
        /// </summary>
        public static int KEEP_ALIVE_INTERVAL = 10; //KeepAlive的间隔时间
        /// <summary>
        /// Read by DoScan on each pass; while false the thread only sleeps and checks no
        /// connection.
        /// </summary>
        public static bool IsKeepAliveEnabled = false; //是否启用KeepAlive
        //最大死亡感知时间
        //备注：TCP底层有一定的死去感知机制，但每台机器配置不一样(过期时间不一样），导致连接成立了才关闭。
        public static int NETWORK_DEAD_TIME = 180; //死亡时间(超时时间)
        #endregion

        /// <summary>
        /// Guards IsConnected together with the points where receives and sends are started and
        /// their results read, so DoDispose cannot close the socket in the middle of starting one.
        /// </summary>
        private readonly object syncRoot = new object();
        protected string disposeDesc = "";
        protected Socket socket;

        #region "构造函数"
        /// <summary>
        /// Leaves the socket, receiver and sender unset and IsConnected false, so the send and
        /// receive entry points return early on such an instance.
        /// </summary>
        protected RpcConnection()
        {
        }

        /// <summary>
        /// 规定发送的包、接收的包的最大长度。如果超过该长度，报错。
        /// </summary>
        /// <param name="socket"></param>
        protected RpcConnection(Socket socket, int maxSendPktLen, int maxRecvPktLen)
        {
            this.socket = socket;
            this.ConnID = GetNextConnID();
            // Any exception from here to the end of the constructor is caught by Create, which
            // logs it and returns null.
            this.RemoteAddr = (IPEndPoint)socket.RemoteEndPoint;
            this.LocalAddr = (IPEndPoint)socket.LocalEndPoint;

            // Receiver and sender are built before IsConnected turns true; reading from the socket
            // does not begin until CanReceive is set to true.
            this.InitReceiver(maxRecvPktLen);
            this.InitSender(maxSendPktLen);
            this.InitKeepAlive(); //启动keepAlive

            this.IsConnected = true;
            // Every connection opts into keep-alive, but nothing is checked until
            // SetKeepAlive(true) starts the scan thread.
            this.Attrib |= ATTRIB_KEEP_ALIVE;

            this.LogDebug("created rpc connect: " + this.ConnID);
        }

        /// <summary>
        /// 规定发送的包、接收的包的最大长度。如果超过该长度，报错。
        /// </summary>
        /// <param name="socket"></param>
        public static RpcConnection Create(Socket socket)
        {
            // Zero limits fall back to DEFAULT_MAX_PACKET_LEN inside InitReceiver and InitSender.
            return Create(socket, 0, 0);
        }
        public static RpcConnection Create(Socket socket, int maxSendPktLen, int maxRecvPktLen)
        {
            // The count check and the insert happen under one lock, so concurrent calls cannot
            // push allConn past MAX_CONNECTION.
            lock (allConn)
            {
                // Returns null instead of throwing and does not touch the socket, so the caller
                // must check the result and deal with the socket itself.
                if (allConn.Count >= MAX_CONNECTION)
                {
                    LogManager.Instance.Info("超过最大连接数:{0}", MAX_CONNECTION);
                    return null;
                }

                RpcConnection conn;
                try
                {
                    conn = new RpcConnection(socket, maxSendPktLen, maxRecvPktLen);
                }
                catch (Exception e)
                {
                    LogManager.Instance.Exception(e);
                    return null;
                }

                allConn[conn.ConnID] = conn;
                return conn;
            }
        }

        /// <summary>
        /// 主动关闭
        /// </summary>
        public void Dispose(string desc)
        {
            // Active close: DoDispose records desc as the reason and reports passive as false to
            // OnConnectionLost; calls after the first do nothing.
            DoDispose(false, desc);
        }

        /// <summary>
        /// Raised once per connection from DoDispose, after the socket is closed and the entry
        /// removed from allConn; desc is either a string or a SocketError.
        /// </summary>
        public delegate void ConnectionLostCallback(RpcConnection conn, bool passive, object desc);
        public static ConnectionLostCallback OnConnectionLost;

        /// <summary>
        /// Static, so one handler serves every connection; they run on whichever thread is parsing
        /// received data, and exceptions they throw are logged without closing the connection.
        /// </summary>
        public delegate void RpcMessageCallback(RpcConnection conn, int cookie, ushort msgID, Dbase args);
        public delegate void RpcResponseCallback(RpcConnection conn, int cookie, Dbase response);
        public static RpcMessageCallback OnMsgArrived;
        public static RpcResponseCallback OnResponseArrived;

        /// <summary>
        /// 获得下一个connectionId
        /// </summary>
        /// <returns></returns>
        protected internal static int GetNextConnID()
        {
            // Interlocked.Increment gives concurrent constructors distinct IDs; 0 is skipped when
            // the counter wraps past int.MaxValue through the negative values and back.
            int connID;
            do
            {
                connID = Interlocked.Increment(ref connectionIdSeed);
            } while (connID == 0);
            return connID;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="passive">是否被动关闭</param>
        protected virtual void DoDispose(bool passive, object desc)
        {
            // Checking and clearing IsConnected under syncRoot makes teardown run once even when a
            // receive failure, a send failure and the keep-alive scan race to close the same
            // connection.
            lock (syncRoot)
            {
                if (!IsConnected)
                {
                    //已经释放过。
                    return;
                }

                this.IsConnected = false;
                try
                {
                    // Any exception while releasing the event args or closing the socket is
                    // logged, and the finally block still removes the connection from allConn.
                    UninitReceiver();
                    UninitSender();
                    if (socket != null)
                    {
                        socket.Close();
                        socket = null;
                    }
                }
                catch (Exception e)
                {
                    LogManager.Instance.Exception(e);
                }
                finally
                {
                    lock (RpcConnection.allConn)
                    {
                        allConn.Remove(this.ConnID);
                    }
                }
            }

            // Recording the reason, logging and the callback all run after syncRoot is released,
            // with the connection already marked closed and unregistered.
            if (!passive)
            {
                if (desc != null)
                    disposeDesc = desc.ToString();
                //主动关闭
                LogDebug(string.Format("关闭RPC:{0} 连接,原因:{1}", ConnID, desc));
            }
            else if (desc is SocketError)
            {
                // Receive and send failures pass the SocketError itself; a zero-byte receive
                // arrives here carrying SocketError.Success.
                SocketError err = (SocketError)desc;
                if (err == SocketError.ConnectionReset)
                {
                    // A reset is recorded with the short reason "ex" rather than the error name.
                    disposeDesc = "ex";
                    //被动关闭，但是可能由于对方关闭，TCP还在进行回讯。
                    LogDebug(string.Format("关闭RPC:{0} 连接，可能远端已先关闭", ConnID));
                }
                else
                {
                    LogDebug(string.Format("关闭RPC:{0} 连接，原因({1})", ConnID, err));
                    disposeDesc = err.ToString();
                }
            }
            else
            {
                if (desc != null)
                    disposeDesc = desc.ToString();
                LogDebug(string.Format("关闭RPC:{0} 连接，原因({1})", ConnID, desc));
            }
            // Only the first DoDispose call reaches this point, since later calls return at the
            // IsConnected check.
            if (OnConnectionLost != null)
                OnConnectionLost(this, passive, desc);
        }

        #endregion

        #region 控制字
        //控制字(1字节)：
        //bit 0:是否答复；
        //bit 1:是否压缩;
        //bit 2:UNKNOWN.
        //bit 3:UNKNOWN.
        //bit 4:UNKNOWN.
        //bit 5:UNKNOWN.
        //bit 6:UNKNOWN.
        //bit 7:UNKNOWN.
        private const byte CTRL_WORD_RESPONSE_BIT = 0x01; //标志是否答复
        /// <summary>
        /// Only bits 0 and 1 are used: a response has bit 0 set and carries no message ID field,
        /// and bit 1 marks a body compressed before framing, or before splitting for a multi-packet
        /// message.
        /// </summary>
        private const byte CTRL_WORD_COMPRESS_BIT = 0x02; //标志是否压缩

        /// <summary>
        /// 设置CTRL_WORD为答复
        /// </summary>
        /// <param name="ctrlWord"></param>
        private static void SetResponse(ref byte ctrlWord)
        {
            ctrlWord |= CTRL_WORD_RESPONSE_BIT;
        }
        /// <summary>
        /// 设置CTRL_WORD为需要压缩
        /// </summary>
        /// <param name="ctrlWord"></param>
        private static void SetCompress(ref byte ctrlWord)
        {
            ctrlWord |= CTRL_WORD_COMPRESS_BIT;
        }
        //
        private static bool IsResponse(byte ctrlWord)
        {
            return (ctrlWord & CTRL_WORD_RESPONSE_BIT) != 0;
        }
        //
        private static bool IsCompressed(byte ctrlWord)
        {
            return (ctrlWord & CTRL_WORD_COMPRESS_BIT) != 0;
        }
        #endregion

        #region "序列化方法与序列化、反序列化方法"
        /// <summary>
        /// Returns null for null args, which lets PacketAndSend skip its size, compression and
        /// split checks; otherwise the Dbase is encoded with JsonBinary through the shared
        /// PacketWriter.CurWriter.
        /// </summary>
        public static byte[] SerializeArgs(Dbase args, bool sharestring = true)
        {
            if (args == null)
                return null;

            PacketWriter writer = PacketWriter.CurWriter;
            JsonBinary.Serialize(writer, args, sharestring);

            return writer.ToArray();
        }
        /// <summary>
        /// A zero length yields null without touching the buffer; otherwise the len bytes at offset
        /// are decoded as a Dbase.
        /// </summary>
        public static Dbase DeserializeArgs(byte[] bs, int offset, int len)
        {
            if (len == 0)
                return null;

            return JsonBinary.Deserialize<Dbase>(new PacketReader(bs, offset, len));
        }
        #endregion

        #region 日志
        /// <summary>
        /// Each line is prefixed with the remote and local endpoints; the methods are virtual so a
        /// derived connection can redirect them.
        /// </summary>
        public virtual void LogDebug(string msg)
        {
            LogManager.Instance.Debug("[{0}=>{1}]{2}", RemoteAddr, LocalAddr, msg);
        }
        public virtual void LogInfo(string msg)
        {
            LogManager.Instance.Info("[{0}=>{1}]{2}", RemoteAddr, LocalAddr, msg);
        }
        public virtual void LogWarning(string msg)
        {
            LogManager.Instance.Warning("[{0}=>{1}]{2}", RemoteAddr, LocalAddr, msg);
        }
        #endregion

        #region KeepAlive

        private void InitKeepAlive()
        {
            // Only the request timestamp starts at creation; the response timestamp is seeded when
            // the first keep-alive request is sent.
            LastRecvKeepAliveTick = GetTickCount();
        }

        /// <summary>
        /// 获得当前系统时刻
        /// </summary>
        /// <returns></returns>
        public static int GetTickCount()
        {
            return TimeUtil.GetTimeInSecs();
        }

        /// <summary>
        /// 请求KeepAlive
        /// </summary>
        /// <returns></returns>
        public bool CMD_KEEP_ALIVE()
        {
            // Handles an incoming RESERVED_CMD_KEEP_ALIVE_REQ by recording its arrival and
            // answering with RESERVED_CMD_KEEP_ALIVE_RESP and no body; returning true lets parsing
            // continue.
            LastRecvKeepAliveTick = GetTickCount();
            this.SendMessage(RESERVED_CMD_KEEP_ALIVE_RESP, (byte[])null);
            return true;
        }

        /// <summary>
        /// 应答KeepAlive请求
        /// </summary>
        /// <returns></returns>
        bool MSG_KEEP_ALIVE()
        {
            // Handles the peer's keep-alive response; this timestamp is what KeepAlive compares
            // against NETWORK_DEAD_TIME.
            LastRecvKeepAliveRespTick = GetTickCount();
            return true;
        }

        /// <summary>
        /// 启动KeepAlive、以及检查该连接是否已经死亡
        /// </summary>
        /// <returns></returns>
        private bool KeepAlive()
        {
            // A true return keeps the connection; only false makes DoScan dispose it, and closed
            // or opted-out connections are always kept.
            if ((Attrib & ATTRIB_KEEP_ALIVE) == 0)
                return true;

            //感知连接是否已近关闭
            if (!isConnected)
                return true;


            //感知网络状况
            int currTick = GetTickCount();
            // On the first pass both timestamps start at now, so the dead-time clock begins with
            // the first request. Later, with NETWORK_DEAD_TIME 180 and the last response at tick
            // 1000, a scan at tick 1180 sends another request while one at 1181 returns false.
            if (LastSendKeepAliveTick == 0)
            {
                //还没有发送过KeepALive请求
                //在没准备好接收之前不要发送KeepAlive
                if (!canReceive)
                    return true;

                LastSendKeepAliveTick = currTick;
                LastRecvKeepAliveRespTick = currTick;
                this.SendMessage(RESERVED_CMD_KEEP_ALIVE_REQ, (byte[])null);
            }
            else if (currTick - LastRecvKeepAliveRespTick > NETWORK_DEAD_TIME)
                return false;
            else
            {
                // A request goes out on every scan while the peer is within the dead time, even if
                // earlier requests are still unanswered.
                LastSendKeepAliveTick = currTick;
                this.SendMessage(RESERVED_CMD_KEEP_ALIVE_REQ, (byte[])null);
            }

            return true;
        }

        /// <summary>
        /// 启动KeepAlive线程
        /// </summary>
        public static void SetKeepAlive(bool enabled)
        {
            // Turning keep-alive off only makes DoScan idle; the thread keeps running and is
            // reused when it is turned back on.
            IsKeepAliveEnabled = enabled;
            if (enabled)
            {
                // Only the first enabling call creates and starts the thread; later calls just set
                // the flag.
                if (scanThread == null)
                {
                    scanThread = ThreadUtil.NewBg("keepAlive", DoScan, ThreadPriority.Normal);
                    scanThread.Start();
                }
            }
        }

        private static void DoScan()
        {
            while (true)
            {
                if (!IsKeepAliveEnabled)
                {
                    Thread.Sleep(KEEP_ALIVE_INTERVAL * 1000);
                    continue;
                }

                try
                {
                    Dictionary<int, RpcConnection> localAllConn;
                    lock (allConn)
                    {
                        // Working on a copy lets KeepAlive and DoDispose run without the allConn
                        // lock held, which matters because DoDispose removes entries from allConn.
                        localAllConn = new Dictionary<int, RpcConnection>(allConn);
                    }

                    foreach (KeyValuePair<int, RpcConnection> pair in localAllConn)
                    {
                        RpcConnection conn = pair.Value;
                        if (conn == null)
                            continue;

                        //确认连接是否已经死亡
                        if (!pair.Value.KeepAlive())
                            conn.DoDispose(true, "Connection has be dead.");
                    }
                }
                catch (Exception e)
                {
                    // An exception from one connection ends the rest of this pass but not the
                    // loop; the next pass follows the usual sleep.
                    LogManager.Instance.Exception(e);
                }
                Thread.Sleep(KEEP_ALIVE_INTERVAL * 1000);
            }
        }
        #endregion

        #region "receive"
        /// <summary>
        /// Starts false so no bytes are read before the owner has set up its callbacks; KeepAlive
        /// also waits for it before sending its first request.
        /// </summary>
        private bool canReceive = false;
        public virtual bool CanReceive
        {
            get { return canReceive; }
            // Setting true starts the receive loop; setting false only stops it from re-arming
            // after the current receive completes, and does not cancel a receive already pending.
            set
            {
                canReceive = value;
                Receive();
            }
        }

        //#接收缓冲
        //receive_buffer = #b<code1> + #b<code2> + #L<cookie> + #b<ctrlWord> [#W<msgID>] #W<len> #B<body>(data)

        public enum STATE
        {
            /// <summary>
            /// RECV_STATE_1 waits for the fixed 9-byte prefix, RECV_STATE_2 for a request's length
            /// field, RECV_STATE_3 for the whole packet; LOST_SYN is set just before a sync failure
            /// closes the connection.
            /// </summary>
            LOST_SYN = 0,
            RECV_STATE_1 = 1,
            RECV_STATE_2 = 2,
            RECV_STATE_3 = 3,
        }

        /// <summary>
        /// 9 bytes cover the sync pair, cookie, control byte and one 2-byte field: for a response
        /// that field is the body length, for a request it is the message ID, so requests need
        /// LEN_STATE_2 more bytes to reach their length.
        /// </summary>
        private const int LEN_STATE_1 = 9;
        private const int LEN_STATE_2 = 2;
        private STATE curState;
        /// <summary>
        /// Total bytes, counted from PktStart, that the current state needs before it can act.
        /// </summary>
        private int waitRecvLen;
        /// <summary>
        /// Also the receive window size, so any packet that passes the size check fits in the
        /// buffer.
        /// </summary>
        private int maxRecvPktLen;

        private SocketAsyncEventArgs recvSAEA;
        /// <summary>
        /// Receive buffer where the range from PktStart to Seek holds received but unparsed bytes
        /// and the range from Seek to WindowLen is free for the next receive.
        /// </summary>
        class RecvWindow
        {
            public int WindowLen { get; private set; }
            public int Seek { get; set; }
            public int PktStart { get; set; }
            public int ReceivedLength { get { return Seek - PktStart; } }
            public byte[] Buffer { get; private set; }
            public bool CanCapacity(int len)
            {
                // Checks whether len bytes from PktStart fit, compacting the buffer once and
                // checking again before answering false.
                if (PktStart + len <= Buffer.Length)
                    return true;
                FilterInvalidContent();
                return (PktStart + len <= Buffer.Length);
            }
            //去除不合法数据
            public void FilterInvalidContent()
            {
                // Moves unparsed bytes to the front: with PktStart 100 and Seek 130, 30 bytes are
                // copied to index 0 and the window ends with PktStart 0 and Seek 30.
                if (PktStart == 0)
                    return;

                for (int i = 0; i < Seek - PktStart; i++)
                    Buffer[i] = Buffer[PktStart + i];
                Seek -= PktStart;
                PktStart = 0;
            }
            //替换Window
            public void ReplaceWindowCapacity(int newWindowLen)
            {
                // Compacting first means only the unparsed bytes must fit: with 30 bytes pending,
                // any new size of at least 30 works, and a smaller one throws, which _OnReceived
                // turns into a passive close.
                FilterInvalidContent(); //先去除空白字符

                if (Seek > newWindowLen)
                    throw new Exception("新窗口的大小无法装下已有数据.");

                byte[] newwindow = new byte[newWindowLen];
                System.Buffer.BlockCopy(Buffer, 0, newwindow, 0, Seek);

                Buffer = newwindow;
                WindowLen = newWindowLen;
            }
            public byte this[int index]
            {
                get { return Buffer[index]; }
                set { Buffer[index] = value; }
            }
            public RecvWindow(int windowLen)
            {
                this.Seek = 0;
                this.PktStart = 0;
                this.WindowLen = windowLen;
                Buffer = new byte[windowLen];
            }
        }
        private RecvWindow recvWindow;

        private bool isReceiving = false;
        /// <summary>
        /// 初始化接收器
        /// </summary>
        /// <param name="_maxRecvPktLen"></param>
        private void InitReceiver(int _maxRecvPktLen)
        {
            // Example: 0 becomes 8192, 100000 is capped to 65536, and 4096 is kept as is.
            maxRecvPktLen = _maxRecvPktLen;
            maxRecvPktLen = maxRecvPktLen <= 0 ? DEFAULT_MAX_PACKET_LEN : maxRecvPktLen;
            maxRecvPktLen = ((maxRecvPktLen) > RpcConnection.ALLOWED_MAX_PACKET_LEN) ? RpcConnection.ALLOWED_MAX_PACKET_LEN : maxRecvPktLen;
            // Starting the pending size equal to the current one means _OnReceived sees no resize
            // until SetMaxRecvPktLen changes it.
            _replacedMaxRecvPktLen = maxRecvPktLen;

            recvSAEA = new SocketAsyncEventArgs();
            recvSAEA.Completed += OnReceived;
            recvWindow = new RecvWindow(maxRecvPktLen);
            curState = STATE.RECV_STATE_1;
            waitRecvLen = LEN_STATE_1; //消息最小字节数
        }
        /// <summary>
        /// 释放接收器
        /// </summary>
        private void UninitReceiver()
        {
            recvSAEA.Completed -= OnReceived;
            recvSAEA.Dispose();
        }

        private int _replacedMaxRecvPktLen;
        public void SetMaxRecvPktLen(int maxRecvPktLen)
        {
            // Only records the size; _OnReceived applies it after the next completed receive by
            // resizing the window, and the value is used as given.
            _replacedMaxRecvPktLen = maxRecvPktLen;
        }

        /// <summary>
        /// 启动收消息
        /// </summary>
        private void Receive()
        {
            try
            {
                bool willRaiseEvent = false;
                lock (syncRoot)
                {
                    // isReceiving keeps at most one ReceiveAsync outstanding, because recvSAEA and
                    // the window can serve only one receive at a time.
                    if (!canReceive || !IsConnected || isReceiving)
                        return;

                    isReceiving = true;

                    // Reads into the free tail of the window, so leftover bytes of a partial
                    // packet stay in front of the new ones.
                    recvSAEA.SetBuffer(recvWindow.Buffer, recvWindow.Seek, recvWindow.WindowLen - recvWindow.Seek);
                    recvSAEA.SocketFlags = SocketFlags.None;
                    willRaiseEvent = socket.ReceiveAsync(recvSAEA);
                }

                // ReceiveAsync returning false means it finished synchronously and will not raise
                // Completed, so the handler is called directly here.
                if (!willRaiseEvent)
                    OnReceived(socket, recvSAEA);
            }
            catch (Exception e)
            {
                LogManager.Instance.Exception(e);
                DoDispose(true, e.Message);
            }
        }

        private void _OnReceived(object sender, SocketAsyncEventArgs args)
        {
            try
            {
                SocketError socketError;
                int bytesTransferred;

                // Reading the result under syncRoot after the IsConnected check skips completions
                // arriving after DoDispose has started releasing recvSAEA.
                lock (syncRoot)
                {
                    if (!IsConnected)
                        return;

                    socketError = args.SocketError;
                    bytesTransferred = args.BytesTransferred;
                }

                //被动关闭
                if (socketError != SocketError.Success || bytesTransferred <= 0)
                {
                    // Zero bytes with no error means the peer closed its side; both that and a
                    // socket error become passive closes carrying the SocketError.
                    DoDispose(true, recvSAEA.SocketError);
                    return;
                }

                recvWindow.Seek += bytesTransferred;

                // The resize happens after the new bytes are counted in Seek and before parsing,
                // so packet sizes are checked against the new limit.
                if (_replacedMaxRecvPktLen != maxRecvPktLen)
                {
                    recvWindow.ReplaceWindowCapacity(_replacedMaxRecvPktLen);
                    maxRecvPktLen = _replacedMaxRecvPktLen;
                }


                if (!ParseReceivedData())
                {
                    DoDispose(true, "处理数据包异常");
                    return;
                }

                // Compacting after each parse keeps any partial packet at index 0, leaving the
                // rest of the window free for a packet no larger than the window.
                recvWindow.FilterInvalidContent();
            }
            catch (Exception e)
            {
                LogInfo(e.ToString());
                // 异常情况
                LogManager.Instance.Exception(e);
                DoDispose(true, e.Message);
                return;
            }

            // Clearing the flag and re-arming happen only on success; every failure above has
            // already returned after disposing the connection.
            isReceiving = false;
            Receive();
        }

        private void OnReceived(object sender, SocketAsyncEventArgs args)
        {
            _OnReceived(sender, args);
        }


        private string PrintPacket(byte[] bs, int offset, int count)
        {
            // Decodes the header of the packet at PktStart in the receive window to label the hex
            // dump of the given range; requests are labelled with message ID and cookie, responses
            // with the cookie.
            PacketReader preader = new PacketReader(recvWindow.Buffer, recvWindow.PktStart, recvWindow.ReceivedLength);
            preader.Seek += 2; //skip Code1/code2
            int cookie = preader.ReadInt32();
            byte ctrlWord = preader.ReadUint8();
            ushort msgID = 0;
            if (!IsResponse(ctrlWord))
            {
                msgID = preader.ReadUint16();
                return String.Format("Msg:{0}, cookie:{1}\n", msgID, cookie) +
                    BuildPacketString(bs, offset, count);
            }
            else
            {
                return String.Format("Response:{0}, cookie:{1}\n", cookie, cookie) +
                    BuildPacketString(bs, offset, count);
            }
        }

        /// <summary>
        /// 解析接收到的数据
        /// </summary>
        private bool ParseReceivedData()
        {
            //处理可能有粘包情况的IO
            while (true)
            {
                // Each state needs waitRecvLen bytes from PktStart; when they are not all here,
                // parsing stops with the state kept and resumes after the next receive.
                if (recvWindow.ReceivedLength < waitRecvLen)
                    return true;

                switch (curState)
                {
                    case STATE.RECV_STATE_1: //正在解第一个状态
                        {
                            //Code1, code2/cookie/ctrlWord        /msgLen/
                            //No1    No2  No3   No4     No5(No5+1) No6(No6+1) = 2 + 4 + 1 + 2
                            PacketReader preader = new PacketReader(recvWindow.Buffer, recvWindow.PktStart, recvWindow.ReceivedLength);

                            // Both sync bytes are checked at the start of every packet and there
                            // is no resynchronisation, so one mismatch closes the connection.
                            if (preader.ReadUint8() != SYN_CODE1 || preader.ReadUint8() != SYN_CODE2)
                            {
                                LogWarning("同步消息头'MZ'失败。");
                                curState = STATE.LOST_SYN;
                                DoDispose(true, "数据包失序");
                                return false;
                            }

                            preader.ReadInt32(); //cookie
                            byte ctrlWord = preader.ReadUint8(); //ctrlWord
                            if (!IsResponse(ctrlWord))
                            {
                                // For requests, 9 + 2 = 11 bytes reach the end of the length
                                // field, which RECV_STATE_2 reads.
                                this.waitRecvLen = LEN_STATE_1 + LEN_STATE_2; //2+4+1+2+2
                                this.curState = STATE.RECV_STATE_2;
                            }
                            else
                            {
                                // A zero length is counted as 1 because ProcessPacket consumes one
                                // byte after a zero length; a response with length 40 needs 9 + 40
                                // = 49 bytes.
                                int bodyLen = preader.ReadUint16();
                                //为了让答复消息体长不为0
                                bodyLen = (bodyLen == 0) ? 1 : bodyLen;
                                waitRecvLen = LEN_STATE_1 + bodyLen;
                                curState = STATE.RECV_STATE_3;

                                // An oversize packet fails parsing, which _OnReceived turns into a
                                // passive close; passing this check also guarantees the packet
                                // fits in the window.
                                if (waitRecvLen > maxRecvPktLen)
                                {
                                    LogInfo(string.Format("XX接收到的数据包长度为{0}, 超过了允许接收最大长度{1}[{2}]。", waitRecvLen,
                                    maxRecvPktLen, PrintPacket(recvWindow.Buffer, recvWindow.PktStart, recvWindow.ReceivedLength)));
                                    return false;
                                }
                            }
                            break;
                        }
                    //第二个状态
                    case STATE.RECV_STATE_2:
                        {
                            //Code1, code2 / cookie/        /msgID/ /msgLen
                            //No1    No2   No3-No6   No7      No8-No9 No10-No11
                            PacketReader preader = new PacketReader(recvWindow.Buffer, recvWindow.PktStart, this.waitRecvLen);
                            preader.Seek += LEN_STATE_1; //skip Code1/code2/cookie/ctrlWord/msgID
                            // Example: a request with body length 100 needs 2 + 4 + 1 + 2 + 2 +
                            // 100 = 111 bytes in total.
                            int bodyLen = preader.ReadUint16();
                            //为了让消息体长不为0
                            bodyLen = (bodyLen == 0) ? 1 : bodyLen;
                            this.waitRecvLen = LEN_STATE_1 + LEN_STATE_2 + bodyLen; //2+4+1+2+2+body
                            curState = STATE.RECV_STATE_3;

                            if (waitRecvLen > maxRecvPktLen)
                            {
                                LogInfo(string.Format("YY接收到的数据包长度为{0}, 超过了允许接收最大长度{1}[{2}]。", waitRecvLen,
                                maxRecvPktLen, PrintPacket(recvWindow.Buffer, recvWindow.PktStart, recvWindow.ReceivedLength)));
                                return false;
                            }
                            break;
                        }
                    case STATE.RECV_STATE_3:
                        {
                            // A false result from packet handling, such as a chunk arriving with
                            // no prepare packet, closes the connection through _OnReceived.
                            if (!ProcessPacket(recvWindow.Buffer, recvWindow.PktStart, waitRecvLen))
                                return false;
                            // Moving PktStart past the packet leaves bytes of any following packet
                            // in place, and the loop parses them at once.
                            recvWindow.PktStart += waitRecvLen;

                            //进入下一个包的接收状态
                            waitRecvLen = LEN_STATE_1; //消息最小字节数
                            curState = STATE.RECV_STATE_1;
                            break;
                        }
                    // LOST_SYN ends up here, since the connection is already being closed.
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// State of the one multi-packet message being reassembled: the inner cookie, control byte
        /// and message ID from the prepare packet, the expected chunk count and total length, and
        /// the bytes collected so far.
        /// </summary>
        private class MultiPacketInfo
        {
            public int cookie;
            public byte ctrlWord;
            public ushort msgID;
            public int totalTimes;
            public int totalLen;

            public int curTimes;
            public int curPosition;
            public byte[] datas;
            public MultiPacketInfo() { }
        }
        /// <summary>
        /// Null while no reassembly is open; only one can be open per connection at a time.
        /// </summary>
        MultiPacketInfo multiInfo = null;

        /// <summary>
        /// The prepare packet's outer cookie, control byte and length are not used; its body
        /// carries the real cookie, control byte, message ID for requests, chunk count and total
        /// length, in the order SendLongData writes them.
        /// </summary>
        private bool CMD_PREPARE_MULTI_PACKET(byte ctrlWord, int cookie, int argLen, PacketReader reader)
        {
            //1.0 实现检查
            if (multiInfo != null)
            {
                LogInfo("上一次的批量包发送尚未完成");
                return false;
            }

            multiInfo = new MultiPacketInfo();
            multiInfo.cookie = reader.ReadInt32();
            multiInfo.ctrlWord = reader.ReadUint8();
            if (!IsResponse(multiInfo.ctrlWord))
            {
                multiInfo.msgID = reader.ReadUint16();
            }
            multiInfo.totalTimes = reader.ReadInt32();
            multiInfo.totalLen = reader.ReadInt32();

            // totalLen is the size after any compression, checked against MAX_BODY_LEN before the
            // buffer is allocated.
            if (multiInfo.totalLen > MAX_BODY_LEN)
            {
                LogInfo(string.Format("批量包的长度为:{0} ，直接丢弃", multiInfo.totalLen));
                multiInfo = null;
                return false;
            }

            multiInfo.datas = new byte[multiInfo.totalLen];
            multiInfo.curTimes = 0;
            multiInfo.curPosition = 0;

            return true;
        }
        private bool CMD_SEND_MULTI_PACKET(byte ctrlWord, int cookie, int argLen, PacketReader reader)
        {
            if (multiInfo == null)
            {
                LogInfo("CMD_PREPARE_MULTI_PACKET尚未接收到");
                return false;
            }

            // Chunks are appended in arrival order; one that would run past totalLen fails the
            // packet, which closes the connection.
            multiInfo.curTimes++;
            if (multiInfo.curPosition + argLen > multiInfo.totalLen)
            {
                LogInfo(string.Format("无法保存长度为:{0}的数据包，抛弃数据。（当前位置:{1}，总长度:{2}）", argLen, multiInfo.curPosition, multiInfo.totalLen));
                return false;
            }
            // Copies the chunk body, which starts at the reader's position after the length field.
            Buffer.BlockCopy(reader.GetArray(), reader.Seek, multiInfo.datas, multiInfo.curPosition, argLen);

            multiInfo.curPosition += argLen;

            // Completion is decided by chunk count, not bytes: with 3 expected chunks the third
            // one triggers delivery, and clearing multiInfo lets the next prepare packet in.
            if (multiInfo.curTimes == multiInfo.totalTimes)
            {
                //重组数据
                ProcessLongData(multiInfo);
                multiInfo = null;
            }
            return true;
        }

        /// <summary>
        /// Returns the handler's verdict; an unknown reserved ID is logged and skipped without
        /// closing the connection.
        /// </summary>
        private bool ProcessReservedMsg(ushort msgID, byte ctrlWord, int cookie, int argLen, PacketReader reader)
        {
            switch (msgID)
            {
                case RESERVED_CMD_PREPARE_MULTI_PACKET:
                    return CMD_PREPARE_MULTI_PACKET(ctrlWord, cookie, argLen, reader);
                case RESERVED_CMD_SEND_MULTI_PACKET:
                    return CMD_SEND_MULTI_PACKET(ctrlWord, cookie, argLen, reader);

                case RESERVED_CMD_KEEP_ALIVE_REQ:
                    return this.CMD_KEEP_ALIVE();
                case RESERVED_CMD_KEEP_ALIVE_RESP:
                    return this.MSG_KEEP_ALIVE();
                default:
                    LogInfo(string.Format("预留MsgID:{0}尚未注册。", msgID));
                    return true;
            }
        }

        /// <summary>
        /// len is the full packet length including the header; the reader walks the same layout the
        /// sender writes and ends at the first body byte.
        /// </summary>
        private bool ProcessPacket(byte[] bs, int offset, int len)
        {
            PacketReader preader = new PacketReader(bs, offset, len);
            preader.Seek += 2; //skip Code1/code2
            int cookie = preader.ReadInt32();
            byte ctrlWord = preader.ReadUint8();
            ushort msgID = 0;
            if (!IsResponse(ctrlWord))
                msgID = preader.ReadUint16();
            int argLen = preader.ReadUint16();

            if ((Attrib & ATTRIB_DEBUG_CLIENT) != 0)
            {
                LogInfo(string.Format("Receive:"));
                LogInfo(BuildPacketString(bs, offset, len));
            }

            // Responses leave msgID at 0, so only requests can reach the reserved handlers.
            if (msgID >= RESERVED_CMD_BEGIN)
                return ProcessReservedMsg(msgID, ctrlWord, cookie, argLen, preader);

            Dbase args;

            if (argLen == 0)
            {
                preader.ReadInt8(); // 1 for a null body, 0 for an empty one
                args = null;
            }
            else if (!IsCompressed(ctrlWord))
            {
                args = DeserializeArgs(preader.GetArray(), preader.Seek, argLen);
            }
            else
            {
                // Compressed bodies are inflated with output capped at MAX_BODY_LEN before
                // decoding.
                byte[] desBS = CompressUtil.SharpZipDecompress(preader.GetArray(), preader.Seek, argLen, MAX_BODY_LEN);
                args = DeserializeArgs(desBS, 0, desBS.Length);
            }

            // Callback exceptions are logged and swallowed so one failing handler does not close
            // the connection; the packet counts as handled whether or not a callback is set.
            if (IsResponse(ctrlWord))
            {
                if (RpcConnection.OnResponseArrived != null)
                {
                    try
                    {
                        RpcConnection.OnResponseArrived(this, cookie, args);
                    }
                    catch (Exception ex)
                    {
                        this.LogInfo(string.Format("执行答复：{0}异常(args:{1})", cookie, args));
                        LogManager.Instance.Exception(ex);
                    }
                }
                return true;
            }

            if (RpcConnection.OnMsgArrived != null)
            {	 //有 msgID.则直接执行命令
                try
                {
                    RpcConnection.OnMsgArrived(this, cookie, msgID, args);
                }
                catch (Exception ex)
                {
                    this.LogInfo(string.Format("执行请求：{0}异常(args:{1})", msgID, args));
                    LogManager.Instance.Exception(ex);
                }
            }
            return true;
        }

        /// <summary>
        /// Applies ProcessPacket's body handling to the reassembled buffer; the compression bit
        /// from the prepare packet covers the whole joined stream, because the sender compressed
        /// before splitting.
        /// </summary>
        private void ProcessLongData(MultiPacketInfo info)
        {
            byte[] rawData = info.datas;
            if (IsCompressed(info.ctrlWord))
            {
                rawData = CompressUtil.SharpZipDecompress(rawData, 0, rawData.Length, MAX_BODY_LEN);
            }
            // A zero total length gives null args, as an empty body does in ProcessPacket.
            Dbase args = DeserializeArgs(rawData, 0, rawData.Length);
            if (IsResponse(info.ctrlWord))
            {
                if (RpcConnection.OnResponseArrived != null)
                {
                    try
                    {
                        RpcConnection.OnResponseArrived(this, info.cookie, args);
                    }
                    catch (Exception ex)
                    {
                        this.LogInfo(string.Format("执行答复：{0}异常(args:{1})", info.cookie, args));
                        LogManager.Instance.Exception(ex);
                    }
                }
            }
            else
            {
                if (RpcConnection.OnMsgArrived != null)
                {
                    //有 msgID.则直接执行命令
                    try
                    {
                        RpcConnection.OnMsgArrived(this, info.cookie, info.msgID, args);
                    }
                    catch (Exception ex)
                    {
                        this.LogInfo(string.Format("执行请求：{0}异常(args:{1})", info.msgID, args));
                        LogManager.Instance.Exception(ex);
                    }
                }
            }
        }
        #endregion

        #region "send"
        /// <summary>
        /// Read-only list view over the segments of one SendAsync batch; it implements IList
        /// because SocketAsyncEventArgs.BufferList takes an IList of segments, and Trim advances it
        /// after partial sends.
        /// </summary>
        public sealed class SendingQueue : ICollection<ArraySegment<byte>>, IList<ArraySegment<byte>>
        {
            private int count;
            private ArraySegment<byte>[] sendList;
            /// <summary>
            /// Index of the first segment not yet fully sent; Count, the indexer and enumeration
            /// are all relative to it.
            /// </summary>
            private int interOffset = 0;
            public SendingQueue(ArraySegment<byte>[] sendList)
            {
                this.sendList = sendList;
                this.interOffset = 0;
                count = sendList.Length;
            }
            public SendingQueue(byte[] bs)
            {
                this.sendList = new ArraySegment<byte>[1] { new ArraySegment<byte>(bs) };
                this.interOffset = 0;
                count = 1;
            }

            #region ICollection<ArraySegment<byte>> Members
            public bool IsReadOnly
            {
                get { return true; }
            }
            public int Count
            {
                get { return count - interOffset; }
            }
            #endregion

            #region IList<ArraySegment<byte>> Members
            public int IndexOf(ArraySegment<byte> item)
            {
                throw new System.NotSupportedException();
            }
            public void Insert(int index, ArraySegment<byte> item)
            {
                throw new System.NotSupportedException();
            }
            public void RemoveAt(int index)
            {
                throw new System.NotSupportedException();
            }
            public ArraySegment<byte> this[int index]
            {
                get
                {
                    return this.sendList[interOffset + index];
                }
                set
                {
                    throw new System.NotSupportedException();
                }
            }

            #endregion

            #region ICollection<ArraySegment<byte>> Members
            public void Add(ArraySegment<byte> item)
            {
                throw new System.NotSupportedException();
            }
            public void Clear()
            {
                throw new System.NotSupportedException();
            }
            public bool Contains(ArraySegment<byte> item)
            {
                throw new System.NotSupportedException();
            }
            public void CopyTo(ArraySegment<byte>[] array, int arrayIndex)
            {
                for (int i = 0; i < Count; i++)
                    array[arrayIndex + i] = this[i];
            }
            public bool Remove(ArraySegment<byte> item)
            {
                throw new System.NotSupportedException();
            }
            #endregion

            #region IEnumerable<ArraySegment<byte>> Members
            public IEnumerator<ArraySegment<byte>> GetEnumerator()
            {
                for (int i = 0; i < Count; i++)
                    yield return this.sendList[interOffset + i];
            }
            #endregion
            #region IEnumerable Members
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
            #endregion

            //返回是否已经全部移除
            public bool Trim(int sentLen)
            {
                // Walks segments from interOffset summing their lengths: fully sent ones are
                // dropped and the one that crosses sentLen is replaced by its unsent tail. With
                // segments 10, 20 and 30, sentLen 25 drops the first, shrinks the second to its
                // last 5 bytes and returns false; sentLen 60 drops all three and returns true.
                int _Len = 0;
                int cnt = Count;
                for (int i = 0; i < cnt; i++)
                {
                    ArraySegment<byte> firstSegment = sendList[interOffset];
                    _Len += firstSegment.Count;

                    if (_Len <= sentLen)
                    {
                        interOffset++;
                    }
                    else
                    {
                        int extralen = _Len - sentLen;
                        sendList[interOffset] = new ArraySegment<byte>(firstSegment.Array, firstSegment.Offset + firstSegment.Count - extralen, extralen);
                        return false;
                    }
                }
                return true;
            }
        }

        private int maxSendPktLen;

        /// <summary>
        /// Packets submitted while a send is in flight; locking the queue itself also guards
        /// isSending.
        /// </summary>
        private Queue<ArraySegment<byte>> toBeSendQueue;

        /// <summary>
        /// True from the moment a batch is started until _OnSent finds the queue empty, keeping at
        /// most one SendAsync outstanding.
        /// </summary>
        private bool isSending;
        private SocketAsyncEventArgs sendSAEA;

        /// <summary>
        /// 初始化发送器
        /// </summary>
        /// <param name="_maxSendPktLen"></param>
        private void InitSender(int _maxSendPktLen)
        {
            // Same clamping as the receive limit: 0 becomes 8192 and anything above 65536 becomes
            // 65536.
            maxSendPktLen = _maxSendPktLen;
            maxSendPktLen = maxSendPktLen <= 0 ? DEFAULT_MAX_PACKET_LEN : maxSendPktLen;
            maxSendPktLen = ((maxSendPktLen) > RpcConnection.ALLOWED_MAX_PACKET_LEN) ? RpcConnection.ALLOWED_MAX_PACKET_LEN : maxSendPktLen;

            sendSAEA = new SocketAsyncEventArgs();
            sendSAEA.Completed += OnSent;

            toBeSendQueue = new Queue<ArraySegment<byte>>();
        }
        /// <summary>
        /// 释放发送器
        /// </summary>
        private void UninitSender()
        {
            // Clearing drops packets that were queued but not yet handed to the socket.
            lock (toBeSendQueue)
            {
                toBeSendQueue.Clear();
            }

            sendSAEA.Completed -= OnSent;
            sendSAEA.Dispose();
        }

        public void SetMaxSendPktLen(int maxSendPktLen)
        {
            // Affects later PacketAndSend calls by changing when bodies are split; the value is
            // used as given.
            this.maxSendPktLen = maxSendPktLen;
        }

        private void _OnSent(object sender, SocketAsyncEventArgs args)
        {
            SocketError socketError;

            SendingQueue sendingQueue;

            // Reading the result under syncRoot after the IsConnected check skips completions
            // arriving after DoDispose has started releasing sendSAEA.
            lock (syncRoot)
            {
                if (!IsConnected)
                    return;

                socketError = sendSAEA.SocketError;
                sendingQueue = (SendingQueue)args.UserToken;
            }

            if (socketError != SocketError.Success)
            {
                DoDispose(true, sendSAEA.SocketError);
                return;
            }

            // A fully sent batch is followed by everything queued meanwhile, drained in FIFO order
            // into one new batch; a partly sent batch is resubmitted from where it stopped.
            if (sendingQueue.Trim(args.BytesTransferred))
            {
                ArraySegment<byte>[] sendArray;
                lock (toBeSendQueue)
                {
                    int cnt = toBeSendQueue.Count;
                    if (cnt == 0)
                    {
                        if ((Attrib & ATTRIB_DEBUG_CLIENT) != 0)
                        {
                            LogInfo("all has been send");
                        }
                        // Clearing isSending under the queue lock means a concurrent Send either
                        // enqueued before this check and would have been drained, or sees false
                        // and starts its own batch.
                        isSending = false;
                        return;
                    }
                    sendArray = new ArraySegment<byte>[cnt];
                    for (int i = 0; i < cnt; i++)
                        sendArray[i] = toBeSendQueue.Dequeue();
                }
                this.SendToSocket(new SendingQueue(sendArray));
            }
            else
            {
                this.LogDebug("尚未发送完毕，继续发送");
                this.SendToSocket(sendingQueue);
            }
        }
        private void OnSent(object sender, SocketAsyncEventArgs args)
        {
            _OnSent(sender, args);
        }

        private void SendToSocket(SendingQueue queue)
        {
            try
            {
                bool willRaiseEvent = false;
                lock (syncRoot)
                {
                    if (!IsConnected)
                        return;

                    sendSAEA.UserToken = queue;
                    // The single buffer is cleared before BufferList is set because
                    // SocketAsyncEventArgs does not accept both at once; the queue rides in
                    // UserToken so the completion can trim it.
                    sendSAEA.SetBuffer(null, 0, 0);
                    sendSAEA.BufferList = queue;

                    //排队发送
                    willRaiseEvent = socket.SendAsync(sendSAEA);
                }

                // A synchronous completion raises no Completed event, so the completion handler
                // runs here on the calling thread.
                if (!willRaiseEvent)
                {
                    if ((Attrib & ATTRIB_DEBUG_CLIENT) != 0)
                    {
                        LogInfo("SendOK");
                    }
                    OnSent(null, sendSAEA);
                }
                else
                {
                    if ((Attrib & ATTRIB_DEBUG_CLIENT) != 0)
                    {
                        LogInfo("SendAsync");
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Instance.Exception(e);
                DoDispose(true, e.Message);
            }
        }

        /// <summary>
        /// 发送原始包
        /// </summary>
        /// <param name="bs"></param>
        private void Send(byte[] bs)
        {
            // Packets sent after the connection closed are dropped without notice.
            if (!isConnected)
                return;

            if ((Attrib & ATTRIB_DEBUG_CLIENT) != 0)
            {
                LogInfo(string.Format("Send:"));
                LogInfo(BuildPacketString(bs, 0, bs.Length));
            }

            // The isSending test and set share the queue lock with _OnSent, so each packet either
            // joins the queue or starts a new batch, never both.
            lock (toBeSendQueue)
            {
                if (isSending)
                {
                    //正在发送中，将起入队
                    toBeSendQueue.Enqueue(new ArraySegment<byte>(bs));

                    if ((Attrib & ATTRIB_DEBUG_CLIENT) != 0)
                    {
                        LogInfo("Enqueue for send.");
                    }
                    return;
                }
                isSending = true;
            }
            // Only the caller that set isSending starts a SendAsync; its packet goes out alone and
            // anything queued meanwhile follows in the next batch.
            SendingQueue queue = new SendingQueue(bs);
            this.SendToSocket(queue);
        }

        private string BuildPacketString(byte[] pkt, int offset, int len)
        {
            // Example: 20 bytes become 16 hex pairs separated by spaces, a newline after the
            // sixteenth, then 4 more pairs each followed by a space.
            int length = len * 3;
            StringBuilder str = new StringBuilder(length);

            for (int i = 0; i < len; i++)
            {
                str.Append(string.Format("{0:X2}", pkt[offset + i]));
                if ((i + 1) % 16 != 0)
                    str.Append(" ");
                else
                    str.Append("\n");
            }
            return str.ToString();
        }

        #region 暴露给外面使用的Response方法
        public virtual void SendResponse(int cookie, byte[] response, bool compress = true)
        {
            if (!IsConnected)
                return;

            // A response needs a positive cookie; zero or a negative value throws before anything
            // is sent.
            if (cookie <= 0)
                throw new Exception("cookie > 0");

            byte ctrlWord = 0;
            RpcConnection.SetResponse(ref ctrlWord);
            // msgID 0 is passed only to fill the parameter, since PacketAndSend writes no message
            // ID for responses.
            PacketAndSend(ctrlWord, cookie, 0, response, compress);
        }
        #endregion

        #region 暴露给外面使用的Response方法
        public virtual void SendResponse(int cookie, Dbase response, bool compress = true)
        {
            if (!IsConnected)
                return;

            if (cookie <= 0)
                throw new Exception("cookie > 0");

            SendResponse(cookie, RpcConnection.SerializeArgs(response, true), compress);
        }
        #endregion


        #region 暴露给外面使用的Request方法
        public virtual void SendMessage(int cookie, ushort msgID, byte[] args, bool compress = true)
        {
            if (!IsConnected)
                return;

            byte ctrlWord = 0;
            // A control byte of 0 marks a request; PacketAndSend may add the compression bit.
            PacketAndSend(ctrlWord, cookie, msgID, args, compress);
        }
        #endregion

        #region 暴露给外面使用的Request方法(cookie == 0 for no response )
        public virtual void SendMessage(int cookie, ushort msgID, Dbase args, bool compress = true)
        {
            if (!IsConnected)
                return;

            SendMessage(cookie, msgID, RpcConnection.SerializeArgs(args, true), compress);
        }
        #endregion

        #region 暴露给外面使用的Request方法
        /// <summary>
        /// cookie 默认为0
        /// </summary>
        /// <param name="args"></param>
        public virtual void SendMessage(ushort msgID, byte[] args, bool compress = true)
        {
            if (!IsConnected)
                return;

            this.SendMessage(0, msgID, args, compress);
        }
        #endregion

        #region 暴露给外面使用的Request方法
        public virtual void SendMessage(ushort msgID, Dbase args, bool compress = true)
        {
            if (!IsConnected)
                return;

            this.SendMessage(0, msgID, RpcConnection.SerializeArgs(args, true), compress);
        }
        #endregion

        /// <summary>
        /// Frames one message as sync bytes, cookie, control byte, message ID for requests, then
        /// the length-prefixed body via WriteBuffer2, or hands it to SendLongData when the body is
        /// too big for one packet.
        /// </summary>
        private void PacketAndSend(byte ctrlWord, int cookie, ushort msgID, byte[] args,
            bool compress)
        {
            PacketWriter writer;
            if (args != null)
            {
                // Bodies over MAX_BODY_LEN are dropped with only a log line and the caller is not
                // told.
                if (args.Length > RpcConnection.MAX_BODY_LEN)
                {
                    LogManager.Instance.Info("数据过长，直接丢弃({0}=>{1})", LocalAddr, RemoteAddr);
                    return;
                }
                // Only bodies over 1000 bytes are compressed, and the compressed size is what the
                // split check below compares.
                if (compress && args.Length > 1000)
                {
                    int oldlen = args.Length;
                    args = CompressUtil.SharpZipCompress(args, 0, args.Length);

                    if (oldlen > 6000)
                    {
                        LogManager.Instance.Info("信息为(MsgID:{0}, cookie:{1}, ctrlWord:{2}, dataLen:{3})的数据包已压缩{4}",
                        msgID, cookie, ctrlWord, oldlen, args.Length);
                    }
                    RpcConnection.SetCompress(ref ctrlWord);
                }
                // 11 bytes are kept for the request header: 2 sync, 4 cookie, 1 control, 2 message
                // ID, 2 length. With the default 8192 limit, an 8181-byte body fits one packet and
                // 8182 bytes are split.
                if (args.Length > maxSendPktLen - 2 - 4 - 1 - 2 - 2)
                {
                    LogManager.Instance.Info("信息为(MsgID:{0}, cookie:{1}, ctrlWord:{2}, dataLen:{3}, maxLen:{4})的数据包将采用分包发送方式",
                        msgID, cookie, ctrlWord, args.Length, maxSendPktLen);
                    this.SendLongData(ctrlWord, cookie, msgID, args);
                    return;
                }
            }

            writer = PacketWriter.CurWriter;
            //Code1/code2
            writer.WriteUint8(SYN_CODE1);
            writer.WriteUint8(SYN_CODE2);
            //cookie/msgID
            writer.WriteInt32(cookie);
            writer.WriteUint8(ctrlWord);
            if (!IsResponse(ctrlWord))
            {
                writer.WriteUint16(msgID);
            }
            //body
            writer.WriteBuffer2(args);
            Send(writer.ToArray());
        }

        /// <summary>
        /// Splits a body into a prepare packet followed by chunk packets, all using reserved
        /// message IDs, and queues them back to back.
        /// </summary>
        private void SendLongData(byte ctrlWord, int cookie, ushort msgID, byte[] args)
        {
            int argLen = args.Length;
            // Example: a 20000-byte body with maxSendPktLen 8192 gives 8181-byte chunks, so
            // splitTimes = (20000 + 8180) / 8181 = 3, sending 8181, 8181 and 3638 bytes after the
            // prepare packet in blocks[0].
            int maxPktLen = maxSendPktLen - 2 - 4 - 1 - 2 - 2;
            //分包发送
            int splitTimes = (argLen + maxPktLen - 1) / maxPktLen;

            byte[][] blocks = new byte[splitTimes + 1][];


            PacketWriter writer = PacketWriter.CurWriter;
            //Code1/code2
            writer.WriteUint8(SYN_CODE1);
            writer.WriteUint8(SYN_CODE2);
            //cookie
            writer.WriteInt32(0);
            // The outer cookie and control byte are zero so the prepare packet parses as a request
            // whose reserved message ID routes it; the real cookie and control byte travel in its
            // body.
            writer.WriteUint8(0);
            //msgID            
            writer.WriteUint16(RESERVED_CMD_PREPARE_MULTI_PACKET);
            // The body length is not known until the inner header is written, so zero is written
            // here and patched below.
            int argLenSeek = writer.Seek;
            writer.WriteUint16(0);

            writer.WriteInt32(cookie);
            writer.WriteUint8(ctrlWord);
            if (!IsResponse(ctrlWord))
            {
                writer.WriteUint16(msgID);
            }
            writer.WriteInt32(splitTimes);
            writer.WriteInt32(args.Length);
            int curSeek = writer.Seek;

            writer.Seek = argLenSeek;
            // Bytes after the length field: 4 + 1 + 2 + 4 + 4 = 15 for a request, 13 for a
            // response without message ID.
            writer.WriteUint16((uint)(curSeek - argLenSeek - 2));

            blocks[0] = writer.ToArray();

            for (int i = 0; i < splitTimes; i++)
            {
                int begin = i * maxPktLen;
                int end = begin + maxPktLen;
                end = (end > argLen) ? argLen : end;
                //Code1/code2
                writer.WriteUint8(SYN_CODE1);
                writer.WriteUint8(SYN_CODE2);
                //cookie
                writer.WriteInt32(0);
                writer.WriteUint8(0);
                //msgID            
                writer.WriteUint16(RESERVED_CMD_SEND_MULTI_PACKET);

                //body
                writer.WriteBuffer2(args, begin, end - begin);

                // Each chunk is a request with cookie 0 and the reserved chunk ID; the receiver
                // appends chunks in arrival order, so their order in blocks is the payload order.
                blocks[i + 1] = writer.ToArray();
            }
            // Holding the queue lock across all Send calls keeps other threads from slipping
            // packets between these blocks; Send's own lock on the same queue is reentrant for
            // this thread.
            lock (toBeSendQueue)
            {
                int cnt = blocks.Length;
                for (int i = 0; i < cnt; i++)
                {
                    this.Send(blocks[i]);
                }
            }
        }
        #endregion
    }
}
