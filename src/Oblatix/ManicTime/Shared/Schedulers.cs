using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared;

public static class Schedulers
{
    /// <summary>
    /// The scheduler for background work; a virtual-time scheduler may take its place.
    /// </summary>
    public static IScheduler TaskPool { get; set; } = TaskPoolScheduler.Default;
}
