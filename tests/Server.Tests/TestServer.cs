/*
 * Each test creates one and disposes it at the end. Construction appends any extra startup
 * arguments after --dataDir and blocks until the startup services have started, and Dispose undoes
 * those steps in reverse order.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The program's own container over a fresh data folder, its startup services started.
/// </summary>
public sealed class TestServer : IDisposable
{
    public TestServer(params string[] args)
    {
        DataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
        AppSettings = new GlobalAppSettings(DataDir);
        Services = AutofacConfiguratorFactory.Create(AppSettings, ServerStartupArguments.Parse(["--dataDir", DataDir, .. args])).Configure();
        // Blocking here means a test can use services that depend on started background services
        // as soon as the constructor returns.
        Get<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    public string DataDir { get; }
    public GlobalAppSettings AppSettings { get; }
    public IServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static string FreeUrl()
    {
        // Port 0 lets the system pick an unused port; the listener is stopped straight away so the
        // server under test can bind to it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        Get<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), CancellationToken.None).GetAwaiter().GetResult();
        (Services as IDisposable)?.Dispose();
        // The folder is deleted last, after the services and the container have stopped using it.
        Directory.Delete(DataDir, true);
    }
}
