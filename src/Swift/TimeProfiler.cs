using System;
using System.IO;
namespace Swift
{
using System.Collections.Generic;

	/// <summary>
	/// Keeps one ProfileData per task name in a static map that is shared across the whole process.
	/// </summary>
	public static class TimeProfiler
    {
	    static Dictionary<string, ProfileData> tMap;
        static bool actFlag;

        static TimeProfiler()
        {
            tMap = new Dictionary<string, ProfileData>();

            actFlag = false;
        }

        /// <summary>
        /// Set active flag.
        /// Active flag is true when profile data should be counted, and false if not.
        /// </summary>
        /// <param name="flag">a bool value</param>
        public static void SetActiveFlag(bool flag)
        {
            actFlag = flag;
        }

        /// <summary>
        /// return active flag.
        /// </summary>
        /// <returns>Is profile data counted</returns>
        public static bool IsActive()
        {
            return actFlag;
        }

        /// <summary>
        /// Begin a task profile.
        /// If profile is not active, do nothing.
        /// </summary>
        /// <param name="name">profile name</param>
        public static void BeginProfile(string name)
        {
            // While inactive, Begin and End do nothing, so a Begin made before activation is never
            // counted.
            if (!actFlag)
            {
                return;
            }

            ProfileData data = null;

            // The first use of a name creates its entry; a later Begin on the same name restarts
            // that timer from zero.
            if (!tMap.TryGetValue(name, out data))
            {
                data = new ProfileData();
                tMap.Add(name, data);
            }

            data.timer.Start();
        }

        /// <summary>
        /// End a task profile.
        /// If profile is not active or the profile name is not found, do nothing.
        /// </summary>
        /// <param name="name">profile name</param>
        public static void EndProfile(string name)
        {
            if (!actFlag)
            {
                return;
            }

            ProfileData value = null;

            // An End with no entry for the name, such as a mistyped name or a Begin made while
            // inactive, is ignored.
            if (!tMap.TryGetValue(name, out value))
            {
                return;
            }

            // stop counter
            float time = (float)value.timer.TasteTime;
            value.timer.Stop();

            // Times add up in milliseconds across calls, so the average per call is time / count.
            value.time += time;
            value.count += 1;

            if (time > value.worstTime)
            {
                value.worstTime = time;
            }

            tMap[name] = value;
        }

        /// <summary>
        /// Log profile data to a file.
        /// Profile will be cleared after this function was called.
        /// </summary>
        /// <param name="fileName">the filename to save data</param>
        /// <returns>the results</returns>
        public static string LogProfileResult(string fileName)
        {
            string result = "time profile\n";

            foreach (KeyValuePair<string, ProfileData> kv in tMap)
            {
                // One line per name, e.g. "name: load, count: 2, time: 3.5, worstTime: 2.1".
                result += "name: " + kv.Key + ", count: " + kv.Value.count + ", time: " + kv.Value.time + ", worstTime: " + kv.Value.worstTime + "\n";
            }

            // Reporting turns profiling off and then clears all data; SetActiveFlag(true) is
            // needed to collect again.
            actFlag = false;

            // Overwrites fileName. If the write throws, the map is not cleared but profiling stays
            // off.
            File.WriteAllText(fileName, result);

            LogManager.Instance.Debug("finish profile!");

            tMap.Clear();

            return result;
        }

        /// <summary>
        /// Log profile data to the console.
        /// Profile will be cleared after this function was called.
        /// </summary>
        /// <returns>the results</returns>
        public static string LogToConsole()
        {
            string result = "time profile\n";

            foreach (KeyValuePair<string, ProfileData> kv in tMap)
            {
                result += "name: " + kv.Key + ", count: " + kv.Value.count + ", time: " + kv.Value.time + ", worstTime: " + kv.Value.worstTime + "\n";
            }

            actFlag = false;

            Console.WriteLine(result);

            tMap.Clear();

            return result;
        }
    }
}
