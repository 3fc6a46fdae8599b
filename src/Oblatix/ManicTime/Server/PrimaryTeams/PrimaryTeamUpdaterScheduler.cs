/*
 * Debounces primary team updates: each Schedule call cancels the pending timer on the task pool
 * and sets a new one, so a burst of calls leads to one run after the last call's delay. Each run
 * is chained after the previous run's task, so runs never overlap, and a failed run is only
 * logged. After StopAsync, Schedule does nothing.
 */
using System.Reactive.Concurrency;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after the delay of the latest Schedule call; runs never overlap.
/// </summary>
public class PrimaryTeamUpdaterScheduler
{
    private readonly PrimaryTeamUpdater _primaryTeamUpdater;
    private readonly object _syncRoot = new();
    private IDisposable _scheduled;
    private Task _running = Task.CompletedTask;
    private bool _stopped;

    public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater)
    {
        _primaryTeamUpdater = primaryTeamUpdater;
    }

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_stopped)
                return;
            _scheduled?.Dispose();
            _scheduled = Schedulers.TaskPool.Schedule(delay, () =>
            {
                // Chaining under the lock means a timer that fires during a run waits for that run
                // instead of running beside it.
                lock (_syncRoot)
                    _running = RunAsync(_running);
            });
        }
    }

    /// <summary>
    /// Drops a scheduled run and waits for a running one.
    /// </summary>
    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            _stopped = true;
            _scheduled?.Dispose();
            return _running;
        }
    }

    private async Task RunAsync(Task previous)
    {
        await previous.ConfigureAwait(false);
        try
        {
            await _primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
}
