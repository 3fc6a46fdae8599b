/*
 * Brings the server up and down around a dependency container. Initialize builds the container
 * once and starts every startup service. It then initializes the web host and optionally starts
 * it. Stop works in reverse: it stops and disposes the host, stops the services, then stops
 * profiling. Each of those steps logs its failure and swallows it. Start is the entry point the
 * Windows service uses, passing the process's own arguments.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

public class WebHostController
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileLoggerWriter _fileLoggerWriter;
    private readonly Func<TimeSpan> _getAppTime;
    private readonly ServerRuntimeContext _runtimeContext;
    /// <summary>
    /// Stays null until Initialize assigns it; Initialize checks it to refuse a second run.
    /// </summary>
    private IServiceProvider _serviceProvider = null!;
    /// <summary>
    /// Cleared after disposal, so a later Stop takes the null branch instead of stopping a disposed
    /// host.
    /// </summary>
    private IWebHost _webHost = null!;
    private StartupServiceController _startupServiceController = null!;

    public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter,
        Func<TimeSpan> getAppTime, ServerRuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
        _runtimeContext = runtimeContext;
    }

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
            {
                // Each step has its own guard, so a failing host stop still lets disposal and
                // service shutdown run.
                ExecuteAndLogError(() =>
                {
                    if (_webHost == null)
                    {
                        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        return;
                    }
                    _webHost.Stop(reason);
                });

                ExecuteAndLogError(() =>
                {
                    if (_webHost is IDisposable disposableHost)
                    {
                        disposableHost.Dispose();
                        _webHost = null!;
                    }
                });

                ExecuteAndLogError(() =>
                {
                    // Three-minute overall cap on top of the one-minute timeout given to the
                    // services; a cancelled Wait throws, and the guard logs it.
                    var stopCancellationTokenSource = new CancellationTokenSource();
                    stopCancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                    
                    // The null-conditional skips the whole call when Initialize never got as far
                    // as resolving the controller.
                    _startupServiceController?
                        .StopAllServicesAsync(TimeSpan.FromMinutes(1), stopCancellationTokenSource.Token)
                        .Wait(stopCancellationTokenSource.Token);
                });
            }

            ExecuteAndLogError(() => { ProfilerController.Stop(_getAppTime); });
        }
        finally
        {
            // Printed in finally, so it appears even if something outside the guards throws.
            ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
        }
    }

    /// <summary>
    /// Logs any exception and swallows it, keeping each shutdown step independent of the others.
    /// </summary>
    private void ExecuteAndLogError(Action a)
    {
        try
        {
            a();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
        where TStartup : class
    {
        if (_serviceProvider != null)
        {
            throw new InvalidOperationException("Already initialized.");
        }

        // Windows-specific service setup runs only on that platform, before the container is
        // built.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WindowsServiceHelper.Initialize(_appSettings);
        }

        FileServer.Initialize(_appSettings);

        // Taken before the try so the finally block can read the minimum date even when startup
        // fails.
        var settings = _appSettings.GetSnapshot();
        EnsureDirectoryExists(settings.DataDir());
        EnsureDirectoryExists(settings.LogsDir());

        try
        {
            Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

            // Services are started and awaited synchronously before the web host is resolved, so
            // the host starts only after they are running.
            _serviceProvider = AutofacConfiguratorFactory
                .Create(_appSettings, startupArguments, _runtimeContext)
                .Configure();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            _startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();

            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
            // Returns the URL only when start is true and Start reports success; with start false,
            // Start is never called and the result is null.
            return start && _webHost.Start()
                ? _webHost.Url
                : null;
        }
        finally
        {
            // Runs whether startup succeeds or throws, so environment details reach the log next
            // to any failure.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

            DateTime? minApplicationDate = settings.MinActivityDate();
            if (minApplicationDate != null)
            {
                // Written in invariant yyyy-MM-dd only when a minimum date is configured.
                ApplicationLog.WriteInfo("Minimum activity date: {0}",
                    minApplicationDate.Value.ToString("yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Starts the server with the process's own arguments; the Windows service calls it.
    /// </summary>
    public void Start(CancellationToken cancellationToken) =>
        Initialize<Startup>(ServerStartupArguments.Parse(Environment.GetCommandLineArgs()[1..]), [], start: true);

    /// <summary>
    /// Only records a stop entry in the log; it does not stop the host or the services.
    /// </summary>
    public void Shutdown()
    {
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    private static void EnsureDirectoryExists(string directoryPath)
    {
        // Creates the directory only when it is missing, and reports that on the console first.
        if (!Directory.Exists(directoryPath))
        {
            Console.WriteLine("Creating directory: {0}", directoryPath);
            Directory.CreateDirectory(directoryPath);
        }
    }
}
