using System;

namespace Swift
{
    /// <summary>
    /// Monotonic clock, counted from the machine's start, for measuring intervals.
    /// </summary>
    public static class TimeUtil
    {
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public static long GetTime()
        {
            return Environment.TickCount64;
        }

        /// <summary>
        /// Seconds.
        /// </summary>
        public static int GetTimeInSecs()
        {
            return (int)(Environment.TickCount64 / 1000);
        }
    }
}
