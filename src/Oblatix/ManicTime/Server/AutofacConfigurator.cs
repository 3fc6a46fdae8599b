/*
 * Builds the server's dependency container. Standard logging and HTTP context access go into a
 * ServiceCollection, which is copied into an Autofac ContainerBuilder. The server's own settings,
 * startup arguments, runtime context, databases, licensing, timeline, user and startup services
 * are registered after that. Most types are single instances shared by the whole process, while
 * one group lives per lifetime scope. Each call to Configure builds a separate container and
 * returns it wrapped as an IServiceProvider.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Mail;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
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
    /// <summary>
    /// These come in from outside and are registered as ready-made instances, so everything that
    /// resolves them receives these same objects.
    /// </summary>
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
            // The log provider is added only when the application log writer exists; otherwise
            // this code adds no provider.
            if (ApplicationLog.Writer != null)
                logging.AddProvider(ApplicationLog.Writer);
        });
        services.AddHttpContextAccessor();

        var builder = new ContainerBuilder();
        // Populate runs before the registrations below, and in Autofac a later registration of the
        // same service wins by default, so the server's own types take precedence over the
        // ServiceCollection's.
        builder.Populate(services);
        builder.RegisterInstance(_settings);
        // No lifetime is given, so a new snapshot is taken on each resolve (Autofac's default is
        // instance per dependency). Singletons such as ServerDatabase keep the snapshot taken when
        // they were created.
        builder.Register(_ => _settings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(_arguments);
        builder.RegisterInstance(_context);
        // Consumers that ask for TimeProvider get the same clock that the runtime context holds.
        builder.RegisterInstance(_context.TimeProvider).As<TimeProvider>();

        // One ServerDatabase serves the whole process. It opens a new connection for each call, so
        // sharing it keeps no connection open.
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
        // Exposes TeamDatabase's TeamSaved stream as an injectable observable. Resolving it goes
        // through the single TeamDatabase, so every subscriber watches the same source.
        builder.Register(c => c.Resolve<TeamDatabase>().TeamSaved).As<IObservable<TeamSaved>>();
        // AsSelf together with As lets consumers take either the concrete type or the interface,
        // and both get the same single instance.
        builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterType<ScreenshotCaptureFileService>().SingleInstance();
        builder.RegisterType<ScreenshotListUpdateStateReaderService>().SingleInstance();
        builder.RegisterType<ScreenshotListUpdateStateService>().SingleInstance();
        builder.RegisterPrimaryTeams();

        // Like TimelineService, this is registered as itself and as its interface, and both share
        // one instance.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // RegisterTypes registers each listed type as itself, and SingleInstance applies to all of
        // them.
        builder.RegisterTypes(typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase), typeof(ServerRoleDatabase),
            typeof(ScreenshotsDiagnosticsService), typeof(TokenGenerator), typeof(NotificationService), typeof(TagCombinationListDatabase),
            typeof(AssignmentUpdaterFactory), typeof(MailSendingService), typeof(ArchiveService), typeof(UserLinkService)).SingleInstance();
        // The services that work in a user context scope, on the scope's user.
        builder.RegisterTypes(typeof(ScreenshotsDownloadService), typeof(ComputerRemover), typeof(CategoryAssignmentUpdateService),
            typeof(RiskProfileService), typeof(ProductivityRuleService), typeof(DevelopmentThemesService), typeof(CategoryDatabase),
            typeof(ToDoService), typeof(ProductiveBitSuggestionsService), typeof(ScreenshotsWebUploadService)).InstancePerLifetimeScope();
        builder.RegisterActiveDirectory();

        // Both startup services are registered under IStartupService, so resolving
        // IEnumerable<IStartupService> yields both, in registration order.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();

        // The caller owns the returned provider. Disposing it disposes the container and the
        // single instances that the container created.
        return new AutofacServiceProvider(builder.Build());
    }
}
