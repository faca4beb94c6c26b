/*
 * Runs the command shell on the process console and on a telnet server whose port comes from the
 * first argument, then parks the main thread. The console has one CommandTarget bound to it. Each
 * telnet client gets its own target, held in a locked dictionary from its connection event to its
 * disconnection event, and each client event is passed to that target.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace TELVEREN
{
    /// <summary>
    /// Serves the command shell on the process console and over telnet:
    /// Swift PORT [PASSWORD].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            StartConsole();
            // args[0] must exist and parse as an int, or Main throws; a second argument, when
            // given, becomes the password.
            StartTelnet(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Console StartConsole()
        {
            CommandTarget target = new CommandTarget();
            Console console = new Console(target);
            // The target is bound after the console is built, so its replies go back out through
            // the console.
            target.BindComm(console);
            console.Start();
            return console;
        }

        /// <summary>
        /// Each telnet client gets its own CommandTarget. A null password keeps the server's own.
        /// </summary>
        public static TelnetServer StartTelnet(int port, string password)
        {
            // The clients' charset, GBK, is a code page.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            Dictionary<TelnetServer.Client, CommandTarget> targets = new Dictionary<TelnetServer.Client, CommandTarget>();
            TelnetServer server = new TelnetServer(delegate (TelnetServer.Client client, TelnetServer.ClientEvent msg, string text)
            {
                CommandTarget target;
                // Only the map work is locked; the command itself runs after the lock is released.
                // An event other than NewConnection for a client not in the map throws
                // KeyNotFoundException.
                lock (targets)
                {
                    if (msg == TelnetServer.ClientEvent.NewConnection)
                        targets[client] = new CommandTarget();
                    target = targets[client];
                    // Removal follows the lookup, so the leaving client's target is still found
                    // for its OnClientDisconnected call.
                    if (msg == TelnetServer.ClientEvent.Disconnected)
                        targets.Remove(client);
                }

                switch (msg)
                {
                    case TelnetServer.ClientEvent.NewConnection:
                        target.BindComm(client);
                        target.OnClientConnected();
                        break;
                    case TelnetServer.ClientEvent.Command:
                        target.OnCommand(text);
                        break;
                    case TelnetServer.ClientEvent.Disconnected:
                        target.OnClientDisconnected();
                        break;
                }
            }, port);
            if (password != null)
                server.SetPassword(password);
            server.Start();
            return server;
        }
    }
}
