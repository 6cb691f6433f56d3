/*
 * Checks parts of the web server: building links from the request's host, request logging as set
 * in ServerSettings.json, telemetry sampling set through the appInsights setting, and hex parsing.
 * StartWithSettings runs a whole WebServer over a new data folder holding the given settings file,
 * and returns the log it wrote once the server is disposed.
 */
using Autofac;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared;
using Server.Shell;

namespace Server.Tests;

public class WebPartsTests
{
    /// <summary>
    /// The log is read after the using block, once the server has been disposed.
    /// </summary>
    private static string StartWithSettings(string settingsJson, Action<WebServer> use)
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, "ServerSettings.json"), settingsJson);
        using (var server = new WebServer(dataDir))
        {
            use(server);
        }

        return File.ReadAllText(Path.Combine(dataDir, "Logs", "ManicTimeServer.log"));
    }

    [Fact]
    public void UrisUseTheRequestsHost()
    {
        using var server = new TestServer();
        var context = new DefaultHttpContext();
        context.Request.Scheme = "http";
        context.Request.Host = new HostString("127.0.0.1", 8080);
        server.Get<IHttpContextAccessor>().HttpContext = context;

        // Reused below so the expected query ends with the same formatted sequence.
        var sequence = new RandomSequence(Guid.Empty, 5);
        var uri = server.Get<IUris>().TimelineUpdatedActivities("k1", new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 1, 3), sequence);
        // The base comes from the request's scheme and host, and times are written without
        // fractions or offset.
        Assert.Equal("http://127.0.0.1:8080/api/timelines/k1/activities?fromTime=2026-01-02T03:04:05&toTime=2026-01-03T00:00:00&updatedAfterTimestamp=" + sequence.Format(), uri);
        Assert.Equal("http://127.0.0.1:8080/api/timelines/k1/activities?fromTime=2026-01-02T03:04:05&toTime=2026-01-03T00:00:00",
            server.Get<IUris>().TimelineUpdatedActivities("k1", new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 1, 3), null!));
        // The screenshot timestamp is passed through as given.
        Assert.Equal("http://127.0.0.1:8080/api/screenshots/e1/list?updatedAfterTimestamp=7", server.Get<IUris>().ListScreenshotsUpdates("e1", "7"));
    }

    [Fact]
    public void RequestsOnTheLoggedPathAreLogged()
    {
        // Logged paths match exactly: /ui-api/license is logged, /ui-api/license/check is not, and
        // /ui-api/setup is not listed at all.
        var log = StartWithSettings("""{ "requestLogging": { "logAllDebugRequests": true, "paths": [ "/ui-api/license" ], "addresses": [ "not-an-ip", "127.0.0.1" ] } }""", server =>
        {
            var client = server.Client();
            client.DefaultRequestHeaders.Add("X-Request-ID", "1");
            client.GetAsync("/ui-api/license").Wait();
            client.GetAsync("/ui-api/setup").Wait();
            server.Client().GetAsync("/ui-api/license/check").Wait();
        });

        Assert.Single(log.Split('\n'), line => line.Contains("Request GET /ui-api/license from 127.0.0.1"));
        Assert.DoesNotContain("Request GET /ui-api/setup", log);
        Assert.DoesNotContain("Request GET /ui-api/license/check", log);
        Assert.Contains("Invalid IP address not-an-ip. It will be ignored", log);
    }

    [Fact]
    public async Task SamplingKeepsExcludedItemsAndTheConfiguredShareOfOthers()
    {
        using var server = new TestServer();
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            // Sets ten percent sampling; a trace whose category begins with Oblatix, as
            // Oblatix.ManicTime.Server does, is kept in full.
            updater.Set("appInsights", JObject.Parse("""{ "connectionString": "InstrumentationKey=00000000-0000-0000-0000-000000000001", "sampling": { "percentage": 10, "excludedCategories": [ "Oblatix" ] } }"""));
            await updater.CommitAsync();
        }

        var channel = new Collector();
        var builder = WebApplication.CreateBuilder();
        // Registering the collector as the telemetry channel captures what is sent after sampling.
        builder.Services.AddSingleton<ITelemetryChannel>(channel);
        // The Startup is given the test server's container, so it reads the settings written
        // above.
        var startup = new Startup(server.Get<IContainer>(), []);
        startup.ConfigureServices(builder.Services);
        var app = builder.Build();
        startup.Configure(app);
        var client = app.Services.GetRequiredService<TelemetryClient>();
        for (var i = 0; i < 1000; i++)
        {
            client.TrackTrace("ordinary");
            client.TrackTrace("excluded", new Dictionary<string, string> { ["CategoryName"] = "Oblatix.ManicTime.Server" });
        }

        Assert.Equal(1000, channel.Items.Count(t => t.Message == "excluded"));
        // Ten percent of 1000 is about 100, and the range of 50 to 150 allows for random sampling.
        Assert.InRange(channel.Items.Count(t => t.Message == "ordinary"), 50, 150);
    }

    /// <summary>
    /// Keeps only trace items, drops any other telemetry, and has nothing to flush.
    /// </summary>
    private sealed class Collector : ITelemetryChannel
    {
        public List<TraceTelemetry> Items { get; } = [];
        public bool? DeveloperMode { get; set; }
        public string? EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.AddRange(item as TraceTelemetry is { } trace ? [trace] : []);
        public void Flush() { }
        public void Dispose() { }
    }

    [Fact]
    public void ParseHexReadsPairsOfHexCharacters()
    {
        // Case does not matter: 0a and FF read as 0x0A and 0xFF.
        Assert.Equal(new byte[] { 0x0A, 0xFF }, HexDecoder.ParseHex("0aFF"));
        // A character that is not a hex digit makes parsing throw.
        Assert.Throws<ArgumentException>(() => HexDecoder.ParseHex("0G"));
    }
}
