using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new(false);

    /// <summary>
    /// Throws TimeoutException when another update holds the timeline longer than the timeout.
    /// </summary>
    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
        _locks.LockAsync(timelineKey, timeout, cancellationToken);
}
