using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// At startup, schedules the first primary-team update ten seconds out and starts listening for
/// team saves. At shutdown, it stops the listener before stopping the scheduler.
/// </summary>
public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
        PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        _primaryTeamSavedObserver.Start();
        
        // Returns a completed task at once, without waiting for the scheduled run.
        return Task.FromResult(StartupServiceStartResult.RunMayHaveStarted);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The observer stops first, so saves made during shutdown cannot schedule work on a
        // scheduler that is stopping.
        _primaryTeamSavedObserver.Stop();

        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
