using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TELVEREN;
using Xunit;

public class TelnetTests
{
    /// <summary>
    /// Starts the server as the program does, on a free port, and connects once it listens: it
    /// starts listening on its own thread, a moment after Start.
    /// </summary>
    static TcpClient StartAndConnect(out TelnetServer server)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        server = Program.StartTelnet(port, "secret");

        TcpClient client = null;
        SpinWait.SpinUntil(() =>
        {
            try
            {
                client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, 5000);
        return client;
    }

    /// <summary>
    /// Reads until the text has arrived, and returns all read.
    /// </summary>
    static string ReadUntil(NetworkStream stream, string text)
    {
        StringBuilder got = new StringBuilder();
        byte[] buf = new byte[1024];
        stream.ReadTimeout = 5000;
        while (!got.ToString().Contains(text))
        {
            int n = stream.Read(buf, 0, buf.Length);
            Assert.True(n > 0, "closed before: " + text);
            got.Append(Encoding.Latin1.GetString(buf, 0, n));
        }
        return got.ToString();
    }

    static void Send(NetworkStream stream, string keys)
    {
        byte[] bs = Encoding.Latin1.GetBytes(keys);
        stream.Write(bs, 0, bs.Length);
    }

    [Fact]
    public void AuthedClientRunsCommands()
    {
        TelnetServer server;
        using (TcpClient client = StartAndConnect(out server))
        {
            NetworkStream stream = client.GetStream();
            ReadUntil(stream, "Pwd: ");
            Send(stream, "secret\r\n");
            ReadUntil(stream, "Authed\r\nShell> ");
            // After IAC AYT the shell answers, and the next key still counts.
            Send(stream, "\u00ff\u00f6");
            ReadUntil(stream, "[-Yes-]");
            Send(stream, "test 1 a\r\n");
            ReadUntil(stream, "n = 1, s = a\r\n");
            Send(stream, "test 4 x\r\n");
            ReadUntil(stream, "n = 4, s = x\r\n");
            Send(stream, "test 5\r\n");
            ReadUntil(stream, "n = 5, s = def\r\n");
            // Up brings back the last command, even when its keys come in two reads; Left, then a
            // key, inserts.
            Send(stream, "\u001b[");
            Thread.Sleep(200);
            Send(stream, "A\u001b[D1\r\n");
            ReadUntil(stream, "n = 15, s = def\r\n");
            Send(stream, "bye\r\n");
            ReadUntil(stream, "Bye.\r\n");
            Assert.Equal(0, stream.Read(new byte[16], 0, 16));
        }
        server.Stop();
    }

    [Fact]
    public void WrongPasswordAsksAgain()
    {
        TelnetServer server;
        using (TcpClient client = StartAndConnect(out server))
        {
            NetworkStream stream = client.GetStream();
            ReadUntil(stream, "Pwd: ");
            Send(stream, "wrong\r\nhelp\r\n");
            // What is typed at the password prompt is not echoed.
            string reply = ReadUntil(stream, "\r\nPwd: \r\nPwd: ");
            Assert.DoesNotContain("wrong", reply);
            Assert.DoesNotContain("Authed", reply);
            Assert.DoesNotContain("Command list", reply);
        }
        server.Stop();
    }
}
