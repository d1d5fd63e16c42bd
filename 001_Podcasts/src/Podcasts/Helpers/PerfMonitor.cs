using System.Diagnostics;

namespace Podcasts.Helpers.Helpers
{
    /// <summary>
    /// Traces the time spent in each step of a piece of code, and in all of it when disposed
    /// </summary>
    public sealed class PerfMonitor : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private TimeSpan _last;

        public PerfMonitor(string name)
        {
            _name = name;
        }

        public void TraceSinceLast(string step)
        {
            var now = _stopwatch.Elapsed;
            Debug.WriteLine($"[PERF] {_name} - {step}: {(now - _last).TotalMilliseconds:0} ms");
            _last = now;
        }

        public void Dispose()
        {
            Debug.WriteLine($"[PERF] {_name}: {_stopwatch.Elapsed.TotalMilliseconds:0} ms");
        }
    }
}
