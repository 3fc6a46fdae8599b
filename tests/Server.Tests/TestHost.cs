using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program's container over a settings file in a new folder, its startup services started and,
/// when asked, its web server listening on a free port.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public const string AdminPassword = "admin-secret";

    private TestHost(string settingsJson, bool web, TimeProvider timeProvider)
    {
        // Each host gets its own folder, so settings, data and logs never mix between tests.
        Directory = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(Directory);
        var settings = JObject.Parse(settingsJson);
        // Always overwritten, so every host listens on a free loopback port whatever the settings
        // say.
        settings["urls"] = "http://127.0.0.1:0";
        File.WriteAllText(SettingsPath, settings.ToString());

        // Static defaults, set before the container is built so every host uses SQLite and local
        // disk.
        StorageConfigurationStartupService.DefaultProviderName = "SQLite";
        ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
        AppSettings = new GlobalAppSettings(SettingsPath);
        System.IO.Directory.CreateDirectory(AppSettings.GetSnapshot().DataDir());
        // ApplicationLog is static. Each host points it at its own logs folder, which Log reads.
        ApplicationLog.Initialize(new FileLoggerWriter(AppSettings.GetSnapshot().LogsDir()));
        // The keys must be loaded before the services start.
        TripleDesKeyLoader.LoadPrimaryKeys();
        TripleDesKeyLoader.LoadSecondaryKeys();
        Services = AutofacConfiguratorFactory
            .Create(AppSettings, new ServerStartupArguments { SettingsPath = SettingsPath, AdminPassword = AdminPassword },
                new ServerRuntimeContext { TimeProvider = timeProvider ?? TimeProvider.System })
            .Configure();
        // Services are started before the constructor returns, so tests can use them at once.
        Get<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();

        if (web)
        {
            WebHost = Get<IWebHost>();
            WebHost.Initialize<Startup>([], ApplicationLog.Writer);
            Assert.True(WebHost.Start());
            Client = new HttpClient { BaseAddress = new Uri(WebHost.Url) };
        }
    }

    public string Directory { get; }
    public string SettingsPath => Path.Combine(Directory, "settings.json");
    public GlobalAppSettings AppSettings { get; }
    public IServiceProvider Services { get; }
    public IWebHost WebHost { get; }
    public HttpClient Client { get; }

    /// <summary>
    /// Gives an empty string until the log file exists.
    /// </summary>
    public string Log => File.Exists(ApplicationLog.Writer.CurrentFilePath) ? File.ReadAllText(ApplicationLog.Writer.CurrentFilePath) : "";

    public static TestHost Create(string settingsJson = "{}", TimeProvider timeProvider = null) => new(settingsJson, false, timeProvider);

    /// <summary>
    /// A web host always uses system time.
    /// </summary>
    public static TestHost CreateWeb(string settingsJson = "{}") => new(settingsJson, true, null);

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// A user of the server's own type who can sign in but holds no operation.
    /// </summary>
    public ServerUser AddUser(string username, string password = "user-secret") =>
        Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew(UserTypes.Web, username.ToLowerInvariant(), username, username, username + "@example.com",
            Get<PasswordHasher>().HashPassword(password), null, null, null, 0, null), CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Makes the named user the caller of the current request.
    /// </summary>
    public void SignIn(string username) =>
        Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, username)], "test"))
        };

    public HttpRequestMessage Request(HttpMethod method, string uri, string username = "admin", string password = AdminPassword)
    {
        var request = new HttpRequestMessage(method, uri);
        // A null username sends no header, for anonymous requests.
        if (username != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        return request;
    }

    /// <summary>
    /// Order: the client, then the web server, then the startup services, and the container last.
    /// </summary>
    public void Dispose()
    {
        Client?.Dispose();
        WebHost?.Stop("test done");
        WebHost?.Dispose();
        Get<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), CancellationToken.None).GetAwaiter().GetResult();
        (Services as IDisposable)?.Dispose();
        // A folder that cannot be deleted is left behind rather than failing the test.
        try
        {
            System.IO.Directory.Delete(Directory, true);
        }
        catch (IOException)
        {
        }
    }
}
