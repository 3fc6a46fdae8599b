using System.Net;
using System.Net.Sockets;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Server.Shell;

namespace Server.Tests;

public class HostTests
{
    [Fact]
    public async Task Start_CreatesFoldersAndLog_StopPrintsStoppedLine()
    {
        // Port 0 lets the system pick a free port.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{ "urls": "http://127.0.0.1:0" }""");
        var output = new StringWriter();
        var console = Console.Out;
        // Synchronized because the server writes from its own threads while WaitForAsync reads the
        // text.
        Console.SetOut(TextWriter.Synchronized(output));
        using var stop = new CancellationTokenSource();
        try
        {
            // Run blocks until the token is cancelled, so it goes on a pool thread.
            var run = Task.Run(() => Program.Run(ServerStartupArguments.Parse([Path.Combine(dir, "settings.json"), "--admin-password", "x"]), stop.Token));
            // The folders and log are checked only once the server reports that it is listening.
            await WaitForAsync(() => output.ToString().Contains("Listening on http://127.0.0.1:"));
            Assert.True(Directory.Exists(Path.Combine(dir, "Data")));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "Logs"), "ServerLog-*.txt"));
            Assert.True(File.Exists(Path.Combine(dir, "Data", "Server.db")));

            stop.Cancel();
            // A clean stop returns 0. The 30 s limit fails the test rather than hanging it if the
            // stop never ends.
            Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Contains("started.", output.ToString());
            // The stopped line must be the very last output.
            Assert.EndsWith("stopped." + Environment.NewLine, output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void JsonOutput_WritesInfoAndErrorAsJsonObjects_LeavesOutWarnings()
    {
        // Holding a loopback port makes the server's bind fail. Port 0 picks one that is free.
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "settings.json"), $$"""{ "urls": "http://127.0.0.1:{{((IPEndPoint)busy.LocalEndpoint).Port}}" }""");
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // No admin password: the start warns; the port is taken: the start fails with an error.
            Assert.Equal(1, Program.Run(ServerStartupArguments.Parse([Path.Combine(dir, "settings.json"), "--json"]), CancellationToken.None));
        }
        finally
        {
            Console.SetOut(console);
            // ConsoleWriter.Output is static, so it is put back to plain output for later tests.
            ConsoleWriter.Output = new PlainConsoleWriterOutput();
        }

        // Only lines starting with '{' are read as JSON entries.
        var entries = output.ToString().Split(Environment.NewLine).Where(a => a.StartsWith('{')).Select(JObject.Parse).ToArray();
        Assert.Contains(entries, a => (string)a["Type"] == "Error" && ((string)a["Message"]).Contains("address already in use", StringComparison.OrdinalIgnoreCase));
        // Even after the failed start, the last entry is the stopped info line.
        Assert.Equal("Info", (string)entries[^1]["Type"]);
        Assert.EndsWith("stopped.", (string)entries[^1]["Message"]);
        Assert.All(entries, a => Assert.Contains((string)a["Type"], new[] { "Info", "Error" }));
        // With no admin password the start warns, but warnings are left out in JSON mode.
        Assert.DoesNotContain("admin account", output.ToString());
    }

    [Fact]
    public async Task AuthorizeEndpoint_RefusesMissingAndWrongCredentials_PassesAdmin()
    {
        using var host = TestHost.CreateWeb();

        // A null username sends no Authorization header.
        var anonymous = await host.Client.SendAsync(host.Request(HttpMethod.Get, "ui-api/screenshotsSettings", username: null));
        var wrong = await host.Client.SendAsync(host.Request(HttpMethod.Get, "ui-api/screenshotsSettings", password: "wrong"));
        var admin = await host.Client.SendAsync(host.Request(HttpMethod.Get, "ui-api/screenshotsSettings"));

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.OK, admin.StatusCode);
    }

    [Fact]
    public void DataProtection_StoresKeyFiles_DeletesBrokenFileOnRead()
    {
        using var host = TestHost.CreateWeb();
        var services = ((KestrelWebHost)host.WebHost).Services;
        var protector = services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test");

        var protectedValue = protector.Protect("value");
        var protectionDir = Path.Combine(host.Directory, "Data", "Protection");
        // The first Protect writes exactly one key file named key-<36-character id>.xml.
        var keyFile = Assert.Single(Directory.GetFiles(protectionDir));
        Assert.Matches(@"key-[0-9a-f-]{36}\.xml$", keyFile);

        var brokenFile = Path.Combine(protectionDir, "broken.xml");
        // Truncated XML. Reading the keys must delete it and still give the one good key.
        File.WriteAllText(brokenFile, "<key");
        var keys = services.GetRequiredService<IKeyManager>().GetAllKeys();

        Assert.False(File.Exists(brokenFile));
        Assert.Single(keys);
        Assert.Equal("value", protector.Unprotect(protectedValue));
    }

    [Fact]
    public void AppInsights_WithPercentage_PutsExclusionBeforeSamplingAndLogs()
    {
        using var host = TestHost.CreateWeb("""{ "appInsightsSampling": { "percentage": 50, "excludedMinSeverityLevel": "Warning" } }""");

        var processors = Processors(host);

        var extended = processors.FindIndex(a => a is ExtendedSamplingTelemetryProcessor);
        // If either processor is missing, FindIndex gives -1. For example, a missing sampling
        // processor makes the range 0 to -2, which always fails.
        Assert.InRange(extended, 0, processors.FindIndex(a => a is SamplingTelemetryProcessor) - 1);
        // The percentage is logged as a double, 50.0.
        Assert.Contains("Sampling enabled: {\"Percentage\":50.0", host.Log);
    }

    [Fact]
    public void AppInsights_WithPercentageOutOfRange_SetsUpNothing()
    {
        // 150 is out of range, so neither processor is set up and nothing is logged.
        using var host = TestHost.CreateWeb("""{ "appInsightsSampling": { "percentage": 150, "excludedMinSeverityLevel": "Warning" } }""");

        var processors = Processors(host);

        Assert.DoesNotContain(processors, a => a is ExtendedSamplingTelemetryProcessor or SamplingTelemetryProcessor);
        Assert.DoesNotContain("Sampling enabled", host.Log);
    }

    private static List<ITelemetryProcessor> Processors(TestHost host) =>
        ((KestrelWebHost)host.WebHost).Services.GetRequiredService<TelemetryConfiguration>()
            .DefaultTelemetrySink.TelemetryProcessors.ToList();

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls every 100 ms up to 300 times, about 30 s. The final assert fails the test on
        // timeout.
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
