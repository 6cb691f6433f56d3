using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Context;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Builds the program's Autofac container.
/// </summary>
public class AutofacConfiguratorFactory
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;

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
        IContainer? container = null;
        builder.Register(_ => container!).As<IContainer>().ExternallyOwned();
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddProvider(ApplicationLog.Writer ?? new FileLoggerWriter(_appSettings.GetSnapshot().LogsDir())));
        builder.Populate(services);
        builder.RegisterInstance(_appSettings);
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(_startupArguments);
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<LicenseStatusLoader>().SingleInstance();
        builder.RegisterType<LicenseWriter>().SingleInstance();
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentVersionTokenProvider>();
        if (_appSettings.GetSnapshot().MultitenancyEnabled())
        {
            builder.RegisterType<CloudWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        }
        else
        {
            builder.RegisterType<HashedApiKeyProvider>().As<IWebCatApiKeyProvider>();
        }

        container = builder.Build();
        Session.Current = new Session(container);
        return new AutofacServiceProvider(container);
    }
}
