/*
 * Gives each string key its own one-holder semaphore, created on first use and kept in a
 * concurrent dictionary, and hands callers a handle whose disposal frees it.
 */
using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; the returned handle releases it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        // With ignoreCase, "Alice" and "ALICE" share one semaphore.
        _locks = new ConcurrentDictionary<string, SemaphoreSlim>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) =>
        LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Throws TimeoutException when the lock is not free within the timeout.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A null key shares the empty string's semaphore; in a race GetOrAdd may build a spare
        // semaphore, but only one is stored and used.
        var semaphore = _locks.GetOrAdd(key ?? "", _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"Lock on '{key}' not taken within {timeout}.");
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange makes a second Dispose do nothing, so the semaphore is released at most
            // once per acquire.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                semaphore.Release();
        }
    }
}
