using System.Collections.Generic;

namespace Swift
{
    /// <summary>
    /// Load totals per name: how many times and how many milliseconds in all.
    /// </summary>
    public static class PerformanceUtil
    {
        static Dictionary<string, ProfileData> loads = new Dictionary<string, ProfileData>();

        /// <summary>
        /// A component added without a name is recorded under the empty name.
        /// </summary>
        public static void AddLoadData(string name, int used)
        {
            name = name ?? string.Empty;
            lock (loads)
            {
                ProfileData data = null;
                if (!loads.TryGetValue(name, out data))
                {
                    data = new ProfileData();
                    loads.Add(name, data);
                }

                data.count += 1;
                data.time += used;
            }
        }
    }
}
