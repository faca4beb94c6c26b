/*
 * Runs RpcConnection over a real loopback socket pair. The constructor routes the three static
 * callbacks into one blocking queue, and Dispose clears them; xUnit builds a new instance per
 * test, so each test starts with fresh hooks. Cases cover small, compressible, incompressible and
 * null bodies, keep-alives and both sides of a disconnect. Others cover receivers that drop on a
 * bad sync code or an oversized compressed body.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Swift;
using Swift.Lib;
using Xunit;

public class RpcConnectionTests : IDisposable
{
    BlockingCollection<object[]> events = new BlockingCollection<object[]>();

    public RpcConnectionTests()
    {
        RpcConnection.OnMsgArrived = (conn, cookie, msgID, args) => events.Add(new object[] { conn, cookie, msgID, args });
        RpcConnection.OnResponseArrived = (conn, cookie, args) => events.Add(new object[] { conn, cookie, args });
        RpcConnection.OnConnectionLost = (conn, passive, desc) => events.Add(new object[] { conn, passive, desc });
    }

    public void Dispose()
    {
        RpcConnection.OnMsgArrived = null;
        RpcConnection.OnResponseArrived = null;
        RpcConnection.OnConnectionLost = null;
    }

    static Socket[] ConnectedPair()
    {
        // Port 0 lets the system choose a free port; the listener stops once its one connection is
        // accepted.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        Socket server = listener.AcceptSocket();
        listener.Stop();
        // Index 0 is the accepted side, index 1 the connecting side.
        return new[] { server, client };
    }

    object[] Next()
    {
        object[] e;
        // Waits up to 5 seconds for the next callback and fails the test if none arrives.
        Assert.True(events.TryTake(out e, 5000), "nothing arrived");
        return e;
    }

    [Fact]
    public void CarriesMessagesResponsesAndLongBodies()
    {
        Socket[] pair = ConnectedPair();
        RpcConnection a = RpcConnection.Create(pair[0]);
        RpcConnection b = RpcConnection.Create(pair[1]);
        a.CanReceive = true;
        b.CanReceive = true;
        string repetitive = string.Concat(Enumerable.Repeat("compress me ", 1000));
        byte[] noise = new byte[12000];
        new Random(1).NextBytes(noise);
        string random = Convert.ToBase64String(noise);

        a.SendMessage(7, 42, new Dbase { ["hi"] = "there" });
        object[] msg = Next();
        // The message arrives on b with cookie 7 and message ID 42 as a ushort, ahead of the body.
        Assert.Equal(new object[] { b, 7, (ushort)42 }, msg[..3]);
        Assert.Equal("there", ((Dbase)msg[3])["hi"]);

        b.SendResponse(7, new Dbase { ["ok"] = true });
        object[] resp = Next();
        Assert.Equal(new object[] { a, 7 }, resp[..2]);
        Assert.Equal(true, ((Dbase)resp[2])["ok"]);

        a.SendMessage(1, new Dbase { ["text"] = repetitive });
        Assert.Equal(repetitive, ((Dbase)Next()[3])["text"]);
        // Base64 of random bytes is a body that compression barely shrinks, unlike the repeated
        // text.
        a.SendMessage(2, new Dbase { ["blob"] = random });
        Assert.Equal(random, ((Dbase)Next()[3])["blob"]);
        b.SendResponse(3, new Dbase { ["text"] = repetitive }, false);
        Assert.Equal(repetitive, ((Dbase)Next()[2])["text"]);
        a.SendMessage(4, (Dbase)null);
        Assert.Null(Next()[3]);

        int aTick = a.LastRecvKeepAliveTick, bTick = b.LastRecvKeepAliveTick;
        RpcConnection.KEEP_ALIVE_INTERVAL = 1;
        RpcConnection.SetKeepAlive(true);
        // With the interval set to 1, both last-received ticks are expected to move within 5
        // seconds.
        SpinWait.SpinUntil(() => a.LastRecvKeepAliveTick > aTick && b.LastRecvKeepAliveTick > bTick, 5000);
        RpcConnection.SetKeepAlive(false);
        Assert.True(a.LastRecvKeepAliveTick > aTick && b.LastRecvKeepAliveTick > bTick, "no keep-alive");
        // No keep-alive reached any of the callbacks.
        Assert.Empty(events);

        a.Dispose("why");
        object[][] lost = { Next(), Next() };
        // The side that disposed reports false with its own reason, and the peer reports true;
        // their order is not fixed, hence Contains.
        Assert.Contains(new object[] { a, false, "why" }, lost);
        Assert.Contains(lost, e => e[0] == b && (bool)e[1]);
    }

    [Fact]
    public void BytesWithoutMZDisposeTheReceiver()
    {
        Socket[] pair = ConnectedPair();
        RpcConnection b = RpcConnection.Create(pair[1]);
        b.CanReceive = true;

        // The first two bytes are not the SYN codes, so b is expected to drop the connection as
        // the passive side.
        pair[0].Send(new byte[] { (byte)'X', (byte)'Y', 0, 0, 0, 0, 0, 0, 0 });

        object[] lost = Next();
        Assert.Same(b, lost[0]);
        Assert.True((bool)lost[1]);
        Assert.False(b.IsConnected);
        pair[0].Close();
    }

    [Fact]
    public void CompressedBodyPastTheLimitDisposesTheReceiver()
    {
        Socket[] pair = ConnectedPair();
        RpcConnection b = RpcConnection.Create(pair[1]);
        b.CanReceive = true;
        // The text alone is MAX_BODY_LEN characters, so the serialized body is over the limit
        // while its compressed form is small.
        byte[] body = RpcConnection.SerializeArgs(new Dbase { ["text"] = new string('a', RpcConnection.MAX_BODY_LEN) });
        byte[] packed = CompressUtil.SharpZipCompress(body, 0, body.Length);
        PacketWriter writer = new PacketWriter();
        writer.WriteUint8(RpcConnection.SYN_CODE1);
        writer.WriteUint8(RpcConnection.SYN_CODE2);
        writer.WriteInt32(0);
        writer.WriteUint8(2); // compressed message
        writer.WriteUint16(5);
        writer.WriteBuffer2(packed);

        pair[0].Send(writer.ToArray());

        object[] lost = Next();
        Assert.Same(b, lost[0]);
        Assert.True((bool)lost[1]);
        pair[0].Close();
    }
}
