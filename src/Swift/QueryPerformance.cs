/*
 * Wraps a Stopwatch to time code in milliseconds. Start() restarts from zero, while Start(false)
 * resumes and adds to the earlier elapsed time.
 */
namespace Swift
{
    public class QueryPerformance
    {
        private System.Diagnostics.Stopwatch stopwatch;
        public long Frequency { get { return frequency; } }
        private long frequency;

        public QueryPerformance()
        {
            stopwatch = new System.Diagnostics.Stopwatch();

            frequency = System.Diagnostics.Stopwatch.Frequency;
        }

        public void Start()
        {
            Start(true);
        }

        public void Start(bool reset)
        {
            if (reset)
            {
                stopwatch.Reset();
            }

            stopwatch.Start();
        }

        public void Stop()
        {
            stopwatch.Stop();
        }

        public double TasteTime
        {
            get
            {
                // Ticks divided by ticks per second, times 1000: 5000 ticks at a frequency of
                // 10,000,000 give 0.5 ms. It can be read while the stopwatch runs.
                return (double)stopwatch.ElapsedTicks / frequency * 1000;
            }
        }
    }
}
