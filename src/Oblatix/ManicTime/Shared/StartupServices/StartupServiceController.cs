/*
 * Starts services one after another, logging each result, and remembers those that report a run
 * may have started; stopping walks that list backwards under one shared timeout, then forgets it.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts the startup services in their registration order and stops the ones that may run on in
/// the reverse order.
/// </summary>
public class StartupServiceController
{
    private readonly IStartupService[] _services;
    private readonly List<IStartupService> _running = new();

    public StartupServiceController(IEnumerable<IStartupService> services)
    {
        _services = services.ToArray();
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in _services)
        {
            var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteInfo($"Started {service.GetType().Name}: {result}");
            // Services with any other result are never stopped by this controller.
            if (result == StartupServiceStartResult.RunMayHaveStarted)
                _running.Add(service);
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Linking keeps the caller's cancellation and CancelAfter adds the timeout; one token
        // serves all stops, so the timeout counts for the whole loop together, not per service.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        for (var i = _running.Count - 1; i >= 0; i--)
        {
            await _running[i].StopAsync(timeoutSource.Token).ConfigureAwait(false);
            ApplicationLog.WriteInfo($"Stopped {_running[i].GetType().Name}");
        }

        _running.Clear();
    }
}
