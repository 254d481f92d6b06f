using System.Diagnostics;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// Measures how long a piece of work takes, for the log:
    /// var pc = PerformanceCounter.Start(); ...; pc.EndBySecond().
    /// </summary>
    public class PerformanceCounter
    {
        private readonly Stopwatch _stopwatch;

        private PerformanceCounter()
        {
            _stopwatch = Stopwatch.StartNew();
        }

        public static PerformanceCounter Start()
        {
            return new PerformanceCounter();
        }

        /// <summary>
        /// Minutes since Start, to two decimals.
        /// </summary>
        public double EndByMinute()
        {
            _stopwatch.Stop();
            return System.Math.Round(_stopwatch.Elapsed.TotalMinutes, 2);
        }

        /// <summary>
        /// Seconds since Start, to three decimals.
        /// </summary>
        public double EndBySecond()
        {
            _stopwatch.Stop();
            return System.Math.Round(_stopwatch.Elapsed.TotalSeconds, 3);
        }
    }
}
