/*
 * Times named sections of code and keeps a per-name count and total in a shared dictionary.
 * Disposing a handle from Task or NewTask adds one run. ProfilerController.Stop logs the totals,
 * largest first, then clears them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Sums the time spent in named tasks; <see cref="ProfilerController.Stop"/> logs the sums.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable NewTask(string name) => Task(name);

    /// <summary>
    /// Without a name, the calling member's name is used.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string name = "", object? data = null) => new ProfilerTask(name);

    private sealed class ProfilerTask(string name) : IDisposable
    {
        /// <summary>
        /// Timing starts when Task is called.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Example: two runs of "Load" taking 10 ms and 30 ms give (2, 40 ms).
        /// </summary>
        public void Dispose() =>
            Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, total) => (total.Count + 1, total.Total + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: " + getAppTime());
        foreach (var (name, (count, total)) in Profiler.Totals.OrderByDescending(a => a.Value.Total))
        {
            // With the example above, this logs "Profiler: Load x2 40 ms".
            ApplicationLog.WriteInfo($"Profiler: {name} x{count} {total.TotalMilliseconds:0} ms");
        }

        Profiler.Totals.Clear();
    }
}
