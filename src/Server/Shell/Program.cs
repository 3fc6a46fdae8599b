/*
 * Entry point for the server. It parses the start arguments, then runs as a Windows service when
 * on Windows without an interactive session. Otherwise it runs in the console until Ctrl+C or
 * SIGTERM cancels a shared token. Both paths build a WebHostController the same way, first setting
 * up console output, the log file writer and key loading. The console path exits with 0 after a
 * normal stop and 1 when start failed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;

namespace Server.Shell;

public static class Program
{
    public static int Main(string[] args)
    {
        var arguments = ServerStartupArguments.Parse(args);
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            ServiceBase.Run(new WebHostService(CreateController(arguments)));
            return 0;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default action keeps the process alive, so Run can stop and shut down
            // the controller before Main returns.
            e.Cancel = true;
            stop.Cancel();
        };
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // As with Ctrl+C, the default termination is held back so shutdown goes through Run.
            context.Cancel = true;
            stop.Cancel();
        });
        return Run(arguments, stop.Token);
    }

    /// <summary>
    /// Starts the server, waits until the stop token is cancelled, then stops it.
    /// </summary>
    public static int Run(ServerStartupArguments arguments, CancellationToken stopToken)
    {
        var controller = CreateController(arguments);
        var url = controller.Initialize<Startup>(arguments, [], start: true);
        // A null url means start failed: there is no wait, but Stop and Shutdown still run.
        if (url != null)
        {
            ConsoleWriter.Info("Listening on " + url);
            // Blocks this thread until the token is cancelled; it returns at once if it already
            // was.
            stopToken.WaitHandle.WaitOne();
        }

        controller.Stop(url != null ? "stop requested" : "start failed");
        controller.Shutdown();
        return url != null ? 0 : 1;
    }

    private static WebHostController CreateController(ServerStartupArguments arguments)
    {
        // Set before anything is written, so later console output uses the JSON writer.
        if (arguments.JsonConsoleOutput)
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();

        var appSettings = new GlobalAppSettings(arguments.SettingsPath);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        // The log is set up before key loading and before the controller is created.
        ApplicationLog.Initialize(fileLoggerWriter);
        TripleDesKeyLoader.LoadPrimaryKeys();
        TripleDesKeyLoader.LoadSecondaryKeys();

        // Started here, so the controller's elapsed-time delegate counts from just before the
        // controller exists.
        var appTime = Stopwatch.StartNew();
        return new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed, new ServerRuntimeContext());
    }
}
