using System.Threading;

namespace Swift
{
    public static class ThreadUtil
    {
        /// <summary>
        /// A named background thread, not yet started.
        /// </summary>
        public static Thread NewBg(string name, ThreadStart fn, ThreadPriority priority)
        {
            Thread thread = new Thread(fn);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Priority = priority;
            return thread;
        }
    }
}
