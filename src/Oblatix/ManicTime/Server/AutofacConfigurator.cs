using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Registers every part of the server in one Autofac container.
/// </summary>
public class AutofacConfigurator
{
    private readonly GlobalAppSettings _settings;
    private readonly ServerStartupArguments _arguments;
    private readonly ServerRuntimeContext _context;

    public AutofacConfigurator(GlobalAppSettings settings, ServerStartupArguments arguments, ServerRuntimeContext context)
    {
        _settings = settings;
        _arguments = arguments;
        _context = context;
    }

    public IServiceProvider Configure()
    {
        var services = new ServiceCollection();
        services.AddLogging(logging =>
        {
            if (ApplicationLog.Writer != null)
                logging.AddProvider(ApplicationLog.Writer);
        });
        services.AddHttpContextAccessor();

        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterInstance(_settings);
        builder.Register(_ => _settings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(_arguments);
        builder.RegisterInstance(_context);
        builder.RegisterInstance(_context.TimeProvider).As<TimeProvider>();

        builder.RegisterType<ServerDatabase>().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<HttpContextAuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();

        builder.RegisterType<LicenseDataProvider>().As<ILicenseDataProvider>().SingleInstance();
        builder.RegisterType<LicenseInfoProvider>().SingleInstance();
        builder.RegisterType<LicenseWriter>().As<ILicenseWriter>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentVersionTokenProvider>().SingleInstance();
        builder.RegisterType<HashedWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();

        builder.RegisterType<TeamDatabase>().SingleInstance();
        builder.Register(c => c.Resolve<TeamDatabase>().TeamSaved).As<IObservable<TeamSaved>>();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterType<ScreenshotCaptureFileService>().SingleInstance();
        builder.RegisterType<ScreenshotListUpdateStateReaderService>().SingleInstance();
        builder.RegisterType<ScreenshotListUpdateStateService>().SingleInstance();
        builder.RegisterPrimaryTeams();
        builder.RegisterActiveDirectory();

        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();

        return new AutofacServiceProvider(builder.Build());
    }
}
