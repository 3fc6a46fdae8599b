using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes the time the application ran and each profiled task's count and total time to the log.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: " + getAppTime());
        foreach (var (name, (count, total)) in Profiler.TakeTotals().OrderByDescending(a => a.Value.Total))
            ApplicationLog.WriteInfo($"Profiler: {name} x{count}, {total.TotalMilliseconds:0} ms");
    }
}
