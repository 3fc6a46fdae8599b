/*
 * Times named blocks from the creation of a handle to its disposal and adds each duration into a
 * shared per-name count and total, which TakeTotals copies and empties.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named tasks and keeps their count and total time until ProfilerController.Stop reports them.
/// </summary>
public static class Profiler
{
    private static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable Task(string name) => new ProfilerTask(name);

    public static IDisposable NewTask(string name) => Task(name);

    internal static IReadOnlyDictionary<string, (int Count, TimeSpan Total)> TakeTotals()
    {
        var totals = Totals.ToDictionary(a => a.Key, a => a.Value);
        Totals.Clear();
        return totals;
    }

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() =>
            Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, a) => (a.Count + 1, a.Total + _stopwatch.Elapsed));
    }
}
