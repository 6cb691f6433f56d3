/*
 * Runs the server host the way the program does, over a new temporary data folder on a free local
 * port. It checks that the host answers requests, creates its database file, stops, and leaves its
 * settings on disk. A second test checks how startup arguments are parsed.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Server.Shell;
using Oblatix.ManicTime.Server.Setup;

namespace Server.Tests;

public class HostTests
{
    [Fact]
    public async Task StartsAnswersAndStopsThroughTheProgramsContainer()
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
        var appSettings = new GlobalAppSettings(dataDir);
        var logWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        var controller = new WebHostController(appSettings, logWriter, () => TimeSpan.Zero);
        // With start set, Initialize brings the host up and returns the base URL it listens on.
        var url = controller.Initialize<Startup>(ServerStartupArguments.Parse(["--dataDir", dataDir, "--urls", TestServer.FreeUrl()]), [], start: true);
        try
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(url + "/no-such-page");
            Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
            Assert.True(File.Exists(Path.Combine(dataDir, Database.FileName)));
        }
        finally
        {
            // Stopping in finally keeps the host from running on after a failed assertion.
            controller.Stop("test");
        }

        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(url));
        // A new settings object over the same folder reads what startup saved there.
        Assert.Equal("ManicTime", new GlobalAppSettings(dataDir).GetSnapshot().Get<string>("authenticationType"));
    }

    [Fact]
    public void StartupArgumentsRefuseUnknownOnes()
    {
        var arguments = ServerStartupArguments.Parse(["--dataDir", "d"]);
        Assert.Equal("http://localhost:8080", arguments.Urls);
        // Unknown options and an option missing its value are both refused.
        Assert.Throws<ArgumentException>(() => ServerStartupArguments.Parse(["--port", "1"]));
        Assert.Throws<ArgumentException>(() => ServerStartupArguments.Parse(["--urls"]));
    }
}
