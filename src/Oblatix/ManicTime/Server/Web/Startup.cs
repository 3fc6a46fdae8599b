/*
 * Configures the web host's services and request pipeline. Services include controllers with
 * Newtonsoft JSON and an exception filter, one custom authentication scheme as the default,
 * authorization, and data protection with keys kept through a file repository built from the
 * settings snapshot. Application Insights telemetry is added too. Configure sets the order
 * requests pass through: telemetry, static files when the web root exists, routing,
 * authentication, authorization, then controller endpoints.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

public class Startup
{
    private readonly IConfiguration _configuration;

    public Startup(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers(options => options.Filters.Add<ExceptionStatusFilter>()).AddNewtonsoftJson();
        services.AddAuthentication(ManicTimeAuthenticationModule.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationModule>(ManicTimeAuthenticationModule.SchemeName, null);
        services.AddAuthorization();
        services.AddDataProtection();
        // The repository is created when the options are first built, from the provider's
        // services, so the settings snapshot and logger factory must be registered by then.
        services.AddSingleton<IConfigureOptions<KeyManagementOptions>>(provider => new ConfigureOptions<KeyManagementOptions>(options =>
            options.XmlRepository = new FileXmlRepository(provider.GetRequiredService<IGlobalAppSettingsSnapshot>(), provider.GetRequiredService<ILoggerFactory>())));
        // Sampling is set up by ConfigureAppInsights alone, from the settings.
        services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
        services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection("appInsightsSampling"));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.ConfigureAppInsights();
        if (Directory.Exists(FileServer.RootPath))
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootPath) });
        // Routing comes before authentication and authorization so both see the selected endpoint;
        // endpoints run last.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
