/*
 * Starts the server host in-process for tests on a data folder with an admin/secret administrator.
 * It then hands out HTTP clients aimed at the URL the host reports, signed in with Basic
 * credentials. Disposing stops the host.
 */
using System.Net.Http.Headers;
using System.Text;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;

namespace Server.Tests;

/// <summary>
/// The program started as the README says, on a fresh (or given) data folder, with an administrator admin/secret.
/// </summary>
public sealed class WebServer : IDisposable
{
    private readonly WebHostController _controller;

    public WebServer(string? dataDir = null)
    {
        // Without a given folder, a new temp folder named from a GUID keeps each instance's data
        // apart.
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
        var appSettings = new GlobalAppSettings(DataDir);
        _controller = new WebHostController(appSettings, new FileLoggerWriter(appSettings.GetSnapshot().LogsDir()), () => TimeSpan.Zero);
        var arguments = ServerStartupArguments.Parse(["--dataDir", DataDir, "--urls", TestServer.FreeUrl(), "--adminUsername", "admin", "--adminPassword", "secret"]);
        // Clients use the URL that Initialize returns after starting the host, not the address
        // that was requested.
        Url = _controller.Initialize<Startup>(arguments, [], start: true);
    }

    public string DataDir { get; }
    public string Url { get; }

    public HttpClient Client(string username = "admin", string password = "secret")
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        // Basic credentials are the base64 of UTF-8 "user:password", so admin:secret becomes
        // YWRtaW46c2VjcmV0.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        return client;
    }

    public void Dispose() => _controller.Stop("test");
}
