using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Statistics
{
    /// <summary>
    /// Times IO steps by name: <c>using (StopWatchTimerForIO.Timing("WaitWriteIO")) { ... }</c> adds the time spent in
    /// the block to the name's count and total for the process, and writes both to the debug log.
    /// </summary>
    public sealed class StopWatchTimerForIO : IDisposable
    {
        private static readonly ConcurrentDictionary<string, Totals> AllTotals = new ConcurrentDictionary<string, Totals>(StringComparer.Ordinal);
        private readonly string _name;
        private readonly Stopwatch _watch;
        private int _disposed;

        private StopWatchTimerForIO(string name)
        {
            _name = name ?? string.Empty;
            _watch = Stopwatch.StartNew();
        }

        public static IDisposable Timing(string name)
        {
            return new StopWatchTimerForIO(name);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _watch.Stop();
            Totals totals = AllTotals.GetOrAdd(_name, n => new Totals());
            long count = Interlocked.Increment(ref totals.Count);
            long total = Interlocked.Add(ref totals.Ticks, _watch.Elapsed.Ticks);
            LogFactory.LogInstance.WriteDebug(string.Format("[IO timing] {0}: {1:F1}ms, {2} times {3:F1}ms in all.",
                _name, _watch.Elapsed.TotalMilliseconds, count, TimeSpan.FromTicks(total).TotalMilliseconds));
        }

        private sealed class Totals
        {
            public long Count;
            public long Ticks;
        }
    }
}
