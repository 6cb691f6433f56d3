/*
 * Runs an ASP.NET Core generic host on top of the program's existing Autofac container. Initialize
 * must be called before Start. It builds the host on a child lifetime scope of the container,
 * removes the default logging providers and creates TStartup through reflection. Start runs every
 * startup service to completion, synchronously, and only then starts the host. Stop logs the
 * reason and gives the host up to 30 seconds to shut down.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Host;

/// <summary>
/// Kestrel host over the program's Autofac container; its start also starts every <see cref="IStartupService"/>.
/// </summary>
public class WebHost : IWebHost, IDisposable
{
    private readonly IContainer _container;
    private readonly ServerStartupArguments _startupArguments;
    private readonly StartupServiceController _startupServiceController;
    private IHost? _host;

    public WebHost(IContainer container, ServerStartupArguments startupArguments, StartupServiceController startupServiceController)
    {
        _container = container;
        _startupArguments = startupArguments;
        _startupServiceController = startupServiceController;
    }

    public string Url => _startupArguments.Urls;

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // The child lifetime scope factory puts the framework's registrations into a child scope,
        // while the singletons registered earlier stay in the root container and are shared.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_container))
            // the container's file logger provider (the same log file) serves the host's loggers too
            .ConfigureLogging(logging => logging.ClearProviders())
            .ConfigureWebHostDefaults(web => web
                .UseUrls(Url)
                .UseStartup(_ => (TStartup)Activator.CreateInstance(typeof(TStartup), _container, additionalControllerAssemblies)!))
            .Build();
    }

    public bool Start()
    {
        // The startup services finish before the host begins listening. An exception from them
        // propagates, and the host is not started.
        _startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
        // This requires Initialize to have run, because _host is only set there.
        _host!.Start();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        _host?.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Dispose() => _host?.Dispose();
}
