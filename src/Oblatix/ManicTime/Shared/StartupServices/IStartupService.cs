namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// A part that the server starts when it starts and stops when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
