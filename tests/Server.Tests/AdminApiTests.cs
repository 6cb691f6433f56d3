using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Context;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class AdminApiTests
{
    /// <summary>
    /// Tests use the null result to assert that an endpoint returned nothing.
    /// </summary>
    private static async Task<JToken?> GetJsonAsync(HttpClient client, string path)
    {
        var text = await client.GetStringAsync(path);
        // An empty body, such as a 204 No Content, gives null instead of a parse error.
        // GetStringAsync still throws on a non-success status.
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    [Fact]
    public async Task RefusesRequestsWithoutValidCredentials()
    {
        using var server = new WebServer();
        // No credentials, a wrong password and an unknown user must each get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient().GetAsync(server.Url + "/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("admin", "wrong").GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("nobody", "secret").GetAsync("/ui-api/license")).StatusCode);
    }

    [Fact]
    public async Task LicenseIsSavedAndChecked()
    {
        using var server = new WebServer();
        var client = server.Client();
        (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        var license = await GetJsonAsync(client, "/ui-api/license");
        Assert.Equal("trial", (string?)license!["licenseType"]);
        // The trial is read back with 102 seats, the same count LicensingTests checks on the
        // loader.
        Assert.Equal(102, (int?)license["quantity"]);

        // A wrong key and an empty key must both be reported as "Invalid".
        Assert.Equal("Invalid", (string?)(await GetJsonAsync(client, "/ui-api/license/check?licenseName=x&licenseKey=y"))!["errorMessage"]);
        Assert.Equal("Invalid", (string?)(await GetJsonAsync(client, "/ui-api/license/check?licenseName=x&licenseKey="))!["errorMessage"]);

        (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = "x", licenseKey = "ABCD-EFGH" })).EnsureSuccessStatusCode();
        // A key that does not verify leaves no license at all, so the GET body is empty.
        Assert.Null(await GetJsonAsync(client, "/ui-api/license"));
    }

    [Fact]
    public async Task ScreenshotsSettingsAreKeptOverARestart()
    {
        string dataDir;
        using (var server = new WebServer())
        {
            dataDir = server.DataDir;
            var client = server.Client();
            (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=5", null)).EnsureSuccessStatusCode();
            (await client.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false&path=/other&isPathDefault=false", null)).EnsureSuccessStatusCode();
        }

        // This reuses the same data folder, so the settings below must come from disk, not from
        // memory.
        using var restarted = new WebServer(dataDir);
        var settings = await GetJsonAsync(restarted.Client(), "/ui-api/screenshotsSettings");
        Assert.False((bool)settings!["enabled"]!);
        // The enabled flag follows the second post, but the dir is still the first post's path.
        Assert.Equal("/shots", (string?)settings["dir"]);
    }

    [Fact]
    public async Task SetupGivesTheDeploymentFileAndChecksUsers()
    {
        using var server = new WebServer();
        var client = server.Client();
        // A GET is not served here; the deployment file comes only from the POST below.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ui-api/setup")).StatusCode);

        // The username is matched without regard to case, so "ADMIN" finds admin.
        Assert.Equal("Valid", (string?)await GetJsonAsync(client, "/ui-api/setup/checkUser?clientUsername=ADMIN"));
        Assert.Equal("Invalid", (string?)await GetJsonAsync(client, "/ui-api/setup/checkUser?clientUsername=nobody"));
        Assert.Equal("Invalid", (string?)await GetJsonAsync(client, "/ui-api/setup/checkUser?clientUsername="));
        await Session.Current.GetResolver<UserService>().CreateUserAsync(new ManicTimeUser("locked", lockSecret: "s"), CancellationToken.None);
        // A user still holding a lock secret is reported as "Disabled", not "Invalid".
        Assert.Equal("Disabled", (string?)await GetJsonAsync(client, "/ui-api/setup/checkUser?clientUsername=locked"));

        var response = await client.PostAsync("/ui-api/setup", null);
        // The header may sit on the content headers or on the response headers; the fallback reads
        // the latter.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString() ?? string.Join("", response.Headers.GetValues("Content-Disposition")));
        var file = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(server.Url, (string?)file["server"]!["url"]);
        Assert.Equal("forbid", (string?)file["_override"]);
    }

    [Fact]
    public async Task UsersOutsideAdministratorsAreRefused()
    {
        using var server = new WebServer();
        (await server.Client().PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        var users = Session.Current.GetResolver<UserService>();
        await users.CreateUserAsync(new ManicTimeUser("bob", lockSecret: "s"), CancellationToken.None);
        // The unlock must carry the same lock secret "s" used at creation.
        await users.UnlockUserAsync(new ManicTimeUser("bob", null, "pw", "t", "c", "s"), CancellationToken.None);
        var client = server.Client("bob", "pw");

        // Admin-only endpoints answer 403 to a user outside Administrators, for both GET and POST.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ui-api/setup/checkUser?clientUsername=admin")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).StatusCode);
        // Reading the license is still allowed for this user but returns no content, while an
        // admin would get the trial.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/license")).StatusCode);
        // For this user the check gives a null errorMessage where an admin would get "Invalid".
        Assert.Null((string?)(await GetJsonAsync(client, "/ui-api/license/check?licenseName=x&licenseKey=y"))!["errorMessage"]);
    }

    [Fact]
    public void DataProtectionKeysAreReadBack()
    {
        using var server = new TestServer();
        // Keys are stored under ApplicationSecurity as "<name>.xml.dat".
        server.Get<FileXmlRepository>().StoreElement(new XElement("key", new XAttribute("id", "1")), "key-6b5f3c1e-0d2a-4c1b-9f3e-2a7d8c9b0e1f");
        Assert.True(File.Exists(Path.Combine(server.DataDir, "ApplicationSecurity", "key-6b5f3c1e-0d2a-4c1b-9f3e-2a7d8c9b0e1f.xml.dat")));
        // A name with a path part such as "../" is refused.
        Assert.Throws<InvalidOperationException>(() => server.Get<FileXmlRepository>().StoreElement(new XElement("key"), "../key"));

        var repository = new FileXmlRepository(server.AppSettings.GetSnapshot(), NullLoggerFactory.Instance);
        // A new repository over the same settings must read the stored element back from disk.
        Assert.Equal("1", Assert.Single(repository.GetAllElements()).Attribute("id")!.Value);
    }
}
