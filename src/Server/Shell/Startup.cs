/*
 * Sets up services and the request pipeline for the web host. It uses an Autofac container and a
 * list of extra controller assemblies passed in. ConfigureServices reads a settings snapshot from
 * the container to configure Application Insights and its sampling settings. It then registers MVC
 * controllers from this program and every extra assembly. Configure adds, in order, static files,
 * telemetry, request logging, routing, authentication, authorization and controller endpoints.
 */
using System.Reflection;
using Autofac;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Shell;

/// <summary>
/// The web application: MVC controllers of this program (and the additional assemblies) with Newtonsoft JSON.
/// </summary>
public class Startup
{
    private readonly IContainer _container;
    private readonly Assembly[] _additionalControllerAssemblies;

    public Startup(IContainer container, Assembly[] additionalControllerAssemblies)
    {
        _container = container;
        _additionalControllerAssemblies = additionalControllerAssemblies;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddAutofacKeyStore(_container);
        var settings = _container.Resolve<GlobalAppSettings>().GetSnapshot();
        var connectionString = settings.Get<string>("appInsights.connectionString");
        services.AddApplicationInsightsTelemetry(options =>
        {
            options.ConnectionString = connectionString;
            options.EnableAdaptiveSampling = false;
        });
        // Telemetry is off only when the connection string setting is missing, so an empty string
        // leaves it enabled.
        services.Configure<TelemetryConfiguration>(configuration => configuration.DisableTelemetry = connectionString == null);
        // Falls back to default sampling settings when "appInsights.sampling" is absent.
        services.AddSingleton(Options.Create(settings.Get<AppInsightsSamplingSettings>("appInsights.sampling") ?? new AppInsightsSamplingSettings()));
        var mvc = services.AddControllers(options => options.Filters.Add<ExceptionStatusFilter>()).AddNewtonsoftJson();
        foreach (var assembly in _additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        // PhysicalFileProvider throws for a missing root, so the file server is added only when
        // the directory exists.
        if (Directory.Exists(FileServer.WebRootDir))
        {
            // When a request matches a file, the static file middleware answers it without passing
            // it on to the request logging middleware below.
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.WebRootDir) });
        }

        app.ConfigureAppInsights();
        app.UseMiddleware<RequestLoggingMiddleware>();
        app.UseRouting();
        // Authentication and authorization sit between UseRouting and UseEndpoints, so they can
        // see the endpoint chosen by routing.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
