/*
 * Totals for one profile name: summed and slowest milliseconds, call count and a timer. worstTime
 * starts at -1, so the first measurement replaces it.
 */
namespace Swift
{
	public class ProfileData
    {
        public float worstTime;
        public float time;
        public int count;

        public QueryPerformance timer;

        public ProfileData()
        {
            worstTime = -1;
            count = 0;
            time = 0.0f;
            timer = new QueryPerformance();
        }
    }

}
