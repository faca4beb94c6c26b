/*
 * Adapts the process's standard input and output into a Comm for one CommandTarget. A background
 * thread calls OnClientConnected, then loops: it prints the prompt, reads a line and passes it to
 * OnCommand, while the target's replies go to standard output through SendText. Start creates the
 * thread once. Stop, which Close also reaches, only clears the thread field, and the loop ends
 * when it sees the field no longer names it. Exceptions from a command are logged and the loop
 * keeps reading.
 */
using System;
using System.IO;
using System.Threading;
using Swift;

namespace TELVEREN
{
    public class Console: CommandTarget.Comm
    { 
        public string GetName() {
            return "Console";
        }

        /// <summary>
        /// Captured when the object is built, so a later change of System.Console.Out does not
        /// redirect it.
        /// </summary>
        private TextWriter writer = System.Console.Out;
        void CommandTarget.Comm.SendText(string text) {
            // Passed as an argument to "{0}" so braces in the text are not read as format items.
            writer.Write("{0}", text);
        }

        /// <summary>
        /// When bye runs on the service thread, this clears the field and the loop exits once
        /// OnCommand returns.
        /// </summary>
        void CommandTarget.Comm.Close() {
            Stop();
        }

        public delegate void EventHandler(CommandTarget.Comm comm, string text);

        private CommandTarget commandTarget;
        private Thread thread;
        public Console(CommandTarget commandTarget)
        {
            this.commandTarget = commandTarget;
        }

        public bool Start()
        {
            // A second Start while a thread is still recorded returns false.
            if (thread != null)
            {
                return false;
            }

            thread = ThreadUtil.NewBg("Console", Service, ThreadPriority.Normal);
            thread.Start();
            return true;
        }

        public bool Stop()
        {
            // Stop neither waits nor interrupts; a thread blocked in ReadLine keeps running until
            // a line arrives, then sees it was replaced and exits.
            if (thread == null)
            {
                return false;
            }

            // Service ends once the reference no longer names its thread.
            thread = null;

            return true;
        }

        private void Service()
        {
            commandTarget.OnClientConnected();
            // Compares identity rather than non-null, so after Stop and a new Start the old thread
            // still ends on its own.
            while (thread == Thread.CurrentThread)
            {
                try
                {
                    writer.Write(CommandTarget.Prompt);
                    // ReadLine returns null at end of input, which ends the console.
                    string line = System.Console.ReadLine();
                    if (line == null || thread != Thread.CurrentThread) break;

                    commandTarget.OnCommand(line);
                }
                catch (Exception ex)
                {
                    // A failing command is logged, and the loop goes on to the next prompt.
                    LogManager.Instance.Exception(ex);
                }
            }
        }
    }
}
