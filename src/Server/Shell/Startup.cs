using System.Reflection;
using Autofac;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;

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
        var mvc = services.AddControllers(options => options.Filters.Add<ExceptionStatusFilter>()).AddNewtonsoftJson();
        foreach (var assembly in _additionalControllerAssemblies)
        {
            mvc.AddApplicationPart(assembly);
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        if (Directory.Exists(FileServer.WebRootDir))
        {
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.WebRootDir) });
        }

        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
