/*
 * Builds the server's one Autofac container from the global settings and the startup arguments.
 * Configure registers logging, settings, hosting, startup services, authentication, databases and
 * domain services. It chooses the Windows user finder by operating system and the WebCat key
 * provider by the multitenancy setting. Cipher key and IV loading runs before the build. The built
 * container is published as Session.Current and returned wrapped in an IServiceProvider.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Context;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Builds the program's Autofac container.
/// </summary>
public class AutofacConfiguratorFactory
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;

    /// <summary>
    /// The constructor is private; Create is the way to get an instance.
    /// </summary>
    private AutofacConfiguratorFactory(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        _appSettings = appSettings;
        _startupArguments = startupArguments;
    }

    public static AutofacConfiguratorFactory Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments) =>
        new(appSettings, startupArguments);

    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        // The container cannot exist before Build, so the IContainer registration closes over this
        // local, which is assigned after Build. ExternallyOwned keeps the container from disposing
        // itself when its own registration is released.
        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        var services = new ServiceCollection();
        // Logging uses the shared ApplicationLog writer when one exists. Otherwise it uses a new
        // file logger in the logs directory of the current settings snapshot.
        services.AddLogging(logging => logging.AddProvider(ApplicationLog.Writer ?? new FileLoggerWriter(_appSettings.GetSnapshot().LogsDir())));
        builder.Populate(services);
        builder.RegisterInstance(_appSettings);
        // This registration has no lifetime, so every resolve takes a fresh snapshot, and each
        // consumer sees the settings as they were when it was resolved.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(_startupArguments);
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        // The IStartupService registrations here, below and at the primary teams service form one
        // collection, and Autofac returns such collections in registration order.
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<AdministratorStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        // No lifetime is given, so each dependent gets its own accessor.
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>();
        builder.RegisterType<FileXmlRepository>();
        builder.RegisterInstance(TimeProvider.System);
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<MailService>().As<IMailService>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<TeamDatabase>().SingleInstance();
        // The observable of saved teams comes from the singleton TeamDatabase, so every subscriber
        // watches that one instance.
        builder.Register(c => c.Resolve<TeamDatabase>().Saved).As<IObservable<TeamSaved>>();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<ServerTagTimelineService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterType<ErrorHelper>().SingleInstance();
        builder.RegisterPrimaryTeams();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<DayWorkSummaryParametersReader>().SingleInstance();
        builder.RegisterType<DayWorkSummaryReader>().SingleInstance();
        builder.RegisterModule<LinksModule>();
        builder.RegisterType<UrlHelper>();
        builder.RegisterActiveDirectory();
        builder.RegisterType<LeaveService>().SingleInstance();
        builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
        builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
        builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
        builder.RegisterType<NotificationService>().SingleInstance();
        builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        // Only one IWindowsUserFinder is registered, chosen by the operating system the process
        // runs on.
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }
        else
        {
            builder.RegisterType<NoWindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        }

        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<LicenseStatusLoader>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentVersionTokenProvider>();
        // The multitenancy setting is read once, here. A later change does not switch providers
        // until the container is rebuilt. The hashed provider is created anew for each dependent,
        // and the cloud one is a singleton.
        if (_appSettings.GetSnapshot().MultitenancyEnabled())
        {
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        }
        else
        {
            builder.RegisterType<HashedApiKeyProvider>().As<IWebCatApiKeyProvider>();
        }

        // These calls run before Build, so they have finished before any component can be
        // resolved.
        CipherInitializer.LoadKey();
        CipherInitializer.LoadIv();
        // Assigning the container here is what makes the IContainer registration above resolvable.
        container = builder.Build();
        // The container is published only after it is built, for code that the container does not
        // create.
        Session.Current = new Session(container);
        return new AutofacServiceProvider(container);
    }
}
