using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared;

namespace Server.Tests;

public class WebPartsTests
{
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

        var sequence = new RandomSequence(Guid.Empty, 5);
        var uri = server.Get<IUris>().TimelineUpdatedActivities("k1", new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 1, 3), sequence);
        Assert.Equal("http://127.0.0.1:8080/api/timelines/k1/activities?fromTime=2026-01-02T03:04:05&toTime=2026-01-03T00:00:00&updatedAfterTimestamp=" + sequence.Format(), uri);
        Assert.Equal("http://127.0.0.1:8080/api/screenshots/e1/list?updatedAfterTimestamp=7", server.Get<IUris>().ListScreenshotsUpdates("e1", "7"));
    }

    [Fact]
    public void RequestsOnTheLoggedPathAreLogged()
    {
        var log = StartWithSettings("""{ "requestLogging": { "logAllDebugRequests": true, "paths": [ "/ui-api/license" ], "addresses": [ "not-an-ip", "127.0.0.1" ] } }""", server =>
        {
            var client = server.Client();
            client.DefaultRequestHeaders.Add("X-Request-ID", "1");
            client.GetAsync("/ui-api/license").Wait();
            client.GetAsync("/ui-api/setup").Wait();
            server.Client().GetAsync("/ui-api/license/check").Wait();
        });

        Assert.Contains("Request GET /ui-api/license from 127.0.0.1", log);
        Assert.DoesNotContain("Request GET /ui-api/setup", log);
        Assert.DoesNotContain("Request GET /ui-api/license/check", log);
        Assert.Contains("Invalid IP address not-an-ip. It will be ignored", log);
    }

    [Fact]
    public void SamplingSettingsAreLoggedAtStart()
    {
        var log = StartWithSettings("""{ "appInsights": { "sampling": { "percentage": 50, "excludedCategories": [ "Oblatix" ] } } }""", _ => { });
        Assert.Contains("Sampling enabled: {\"Percentage\":50.0", log);
    }

    [Fact]
    public void ExcludedTelemetryIsNotSampled()
    {
        var next = new Collector();
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Oblatix.ManicTime"], SeverityLevel.Error);
        var excludedCategory = new TraceTelemetry("a") { SeverityLevel = SeverityLevel.Information };
        excludedCategory.Properties["CategoryName"] = "oblatix.manictime.server";
        var severe = new TraceTelemetry("b") { SeverityLevel = SeverityLevel.Critical };
        var other = new TraceTelemetry("c") { SeverityLevel = SeverityLevel.Warning };
        foreach (var telemetry in new[] { excludedCategory, severe, other })
        {
            ((ISupportSampling)telemetry).SamplingPercentage = 10;
            processor.Process(telemetry);
        }

        Assert.Equal([100d, 100d, 10d], next.Items.Select(t => ((ISupportSampling)t).SamplingPercentage!.Value));
    }

    private sealed class Collector : ITelemetryProcessor
    {
        public List<ITelemetry> Items { get; } = [];
        public void Process(ITelemetry item) => Items.Add(item);
    }

    [Fact]
    public void ParseHexReadsPairsOfHexCharacters()
    {
        Assert.Equal(new byte[] { 0x0A, 0xFF }, HexDecoder.ParseHex("0aFF"));
        Assert.Throws<ArgumentException>(() => HexDecoder.ParseHex("0G"));
    }
}
