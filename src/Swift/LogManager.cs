using System;

namespace Swift
{
    /// <summary>
    /// Process-wide log: one line per call, with its level, on standard error, since standard
    /// output belongs to the console shell.
    /// </summary>
    public class LogManager
    {
        public static LogManager Instance = new LogManager();

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", string.Format(format, args));
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public void Warning(string format, params object[] args)
        {
            Write("WARNING", string.Format(format, args));
        }

        /// <summary>
        /// Takes a message or an exception object as it is, with no formatting.
        /// </summary>
        public void Error(object msg)
        {
            Write("ERROR", msg.ToString());
        }

        public void Exception(Exception e)
        {
            Write("EXCEPTION", e.ToString());
        }

        private void Write(string level, string msg)
        {
            System.Console.Error.WriteLine("[{0}] {1}", level, msg);
        }
    }
}
