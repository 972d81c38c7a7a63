// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;
using System.Diagnostics;

namespace Phantom.Utils
{
    /// <summary>
    /// Times named spans of code and writes each span's duration to the debug output.
    /// </summary>
    public static class Profiler
    {
        private static Dictionary<string, long> started = new Dictionary<string, long>();

        public static void Begin(string name)
        {
            lock (started)
                started[name] = Stopwatch.GetTimestamp();
        }

        public static void End(string name)
        {
            long start;
            lock (started)
            {
                if (!started.Remove(name, out start))
                    return;
            }
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            Debug.WriteLine("Profiler: " + name + " " + ms.ToString("0.000") + " ms");
        }
    }
}
