/*
 * Hosts the ASP.NET Core web server for the program. Initialize builds a generic host whose
 * services come from a child scope of the program's Autofac container. It reads the settings file
 * as configuration, logs only through the given file logger, and adds the given assemblies as
 * sources of controllers. Start then runs Kestrel and keeps the first bound address in Url, while
 * Stop and Dispose act on the built host. Initialize must run before Start or Services, since both
 * read the host it builds.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Host;

/// <summary>
/// Kestrel in a child lifetime scope of the program's Autofac container, so the controllers get the
/// program's services.
/// </summary>
public sealed class KestrelWebHost : IWebHost
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly GlobalAppSettings _appSettings;
    /// <summary>
    /// Null until Initialize builds it; Stop and Dispose check for null, Start and Services do not.
    /// </summary>
    private IHost _host;

    public KestrelWebHost(ILifetimeScope lifetimeScope, GlobalAppSettings appSettings)
    {
        _lifetimeScope = lifetimeScope;
        _appSettings = appSettings;
    }

    public string Url { get; private set; }

    public IServiceProvider Services => _host.Services;

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter)
        where TStartup : class
    {
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_lifetimeScope))
            .ConfigureAppConfiguration(configuration => configuration.AddJsonFile(_appSettings.FilePath, optional: true))
            // The host's own logger factory, so its lines are not written a second time through the
            // program container's providers.
            .ConfigureServices(services => services.AddSingleton<ILoggerFactory>(new LoggerFactory([fileLoggerWriter])))
            .ConfigureWebHost(webHost => webHost
                .UseKestrel()
                .UseUrls(_appSettings.GetSnapshot().Get<string>("urls") ?? "http://127.0.0.1:8080")
                .UseStartup<TStartup>()
                .ConfigureServices(services => services.AddMvcCore().ConfigureApplicationPartManager(manager =>
                {
                    // Each given assembly becomes an application part, so its controllers are
                    // found and routed.
                    foreach (var assembly in additionalControllerAssemblies)
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
                })))
            .Build();
    }

    public bool Start()
    {
        try
        {
            _host.Start();
            // The addresses feature holds the bound URLs only after the host has started, so this
            // read must follow Start; only the first address is kept.
            Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure to start is logged and reported as false instead of being thrown.
            ApplicationLog.WriteError(ex);
            return false;
        }
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // Blocks the caller until the host has stopped.
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => _host?.Dispose();
}
