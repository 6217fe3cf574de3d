using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Class for timing events in the program
/// </summary>
public static class Stopwatch
{
    /// <summary>
    /// Maps each sample name to realtimeSinceStartup, in seconds.
    /// </summary>
    static Dictionary<string, float> starts = new Dictionary<string, float>();
    static Dictionary<string, float> ends = new Dictionary<string, float>();

    /// <summary>
    /// Clears all recorded timings and restarts stopwatch
    /// </summary>
    public static void Reset()
    {
        starts = new Dictionary<string, float>();
        ends = new Dictionary<string, float>();
    }

    /// <summary>
    /// Records the time when the stopwatch is started
    /// </summary>
    /// <param name="name">Name of the sample</param>
    public static void Start(string name)
    {
        starts[name] = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Append a existing timing, or records the time between the end
    /// of that sample and now to the existing timing.
    /// 
    /// This is useful for timing the same event across multiple function calls or game frames.
    /// </summary>
    /// <param name="name"></param>
    public static void AppendSample(string name)
    {
        if(!starts.ContainsKey(name))
        {
            Start(name);
        }
        if(ends.ContainsKey(name))
        {
            // Moves the start back by the time already recorded, so the next Stop gives the total.
            // E.g. start 2.0, end 2.5 and resumed at 10.0 gives start 9.5.
            starts[name] = Time.realtimeSinceStartup - (ends[name] - starts[name]);
        }
    }

    /// <summary>
    /// Records the time when the stopwatch is stopped.
    /// </summary>
    /// <param name="name">Name of sample that needs to stop being timed.</param>
    public static void Stop(string name)
    {
        ends[name] = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Reports the summary of the timings.
    /// </summary>
    public static void Report()
    {
        // Output only goes to the log in debug builds, but timings are always cleared.
        if(Debug.isDebugBuild)
        {
            string final_string = string.Empty;
            foreach(KeyValuePair<string, float> pair in starts)
            {
                // A sample with no Stop is measured up to now and marked as still running.
                float end = (ends.ContainsKey(pair.Key) ? ends[pair.Key] : Time.realtimeSinceStartup);
                final_string += "<b>" + pair.Key + "</b>:  " +
                    _report(pair.Value, end) +
                    (ends.ContainsKey(pair.Key) ? string.Empty : "<color=red>运行中……</color>") + "\n";
            }
            Debug.Log(final_string);
        }
        Reset();
    }

    private static string _report(float t_start, float t_end)
    {
        return ((t_end - t_start) * 1000).ToString() + "ms";
    }
}
