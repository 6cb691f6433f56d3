/*
 * Checks license handling through the program's container: how the saved license key decides the
 * license status, and how the web category API key is found for a trial or from a setting. It also
 * covers the helpers for encoding, signing and encrypting data, and the SMTP settings XML.
 * UnsignedKey builds keys that cannot verify, and SetAsync changes settings by committing a
 * global-scope update.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

namespace Server.Tests;

public class LicensingTests
{
    /// <summary>
    /// Builds key text in base32 from a ushort, an int, the UTF-8 name and 128 random bytes; the
    /// tests expect the license code to refuse such a key.
    /// </summary>
    private static string UnsignedKey(string name)
    {
        var data = BitConverter.GetBytes((ushort)50).Concat(BitConverter.GetBytes(0)).Concat(Encoding.UTF8.GetBytes(name));
        return CryptoHelpers.ToBase32(data.Concat(RandomNumberGenerator.GetBytes(128)).ToArray());
    }

    [Fact]
    public async Task StatusFollowsTheSavedLicense()
    {
        using var server = new TestServer();
        var loader = server.Get<LicenseStatusLoader>();
        // A fresh data folder has no saved license, so there is no status.
        Assert.Null(loader.GetLicenseStatus());

        // Saving LicenseKey.None yields a trial: TeamAuto with 102 seats.
        await server.Get<LicenseWriter>().WriteLicenseAsync(LicenseKey.None, CancellationToken.None);
        var trial = loader.GetLicenseStatus();
        Assert.Equal(LicenseKeyType.TeamAuto, trial!.Provider.Kind);
        Assert.Equal(102, trial.Options.Seats);

        await server.Get<LicenseWriter>().WriteLicenseAsync(LicenseKey.Create("Acme", UnsignedKey("Acme")), CancellationToken.None);
        // Saving a key that does not verify clears the status again rather than keeping the trial.
        Assert.Null(loader.GetLicenseStatus());
    }

    [Theory]
    [InlineData("Acme", null)]
    [InlineData("Acme", "")]
    [InlineData("Acme", "not a key at all!")]
    [InlineData("Acme", "AB")]
    [InlineData("", "ABCD-EFGH")]
    public void GetLicenseRefusesKeysThatDoNotVerify(string name, string? key)
    {
        var provider = new LicenseDataProvider();
        // A null key row is replaced by UnsignedKey(name); the other rows cover empty text,
        // malformed text, too short a key and an empty name.
        Assert.Null(provider.GetLicense(name, key ?? UnsignedKey(name)));
    }

    [Fact]
    public async Task HashedApiKeyIsTheDocumentTokenForTheTrial()
    {
        using var server = new TestServer();
        Assert.Null(await server.Get<IWebCatApiKeyProvider>().GetApiKeyAsync());

        await server.Get<LicenseWriter>().WriteLicenseAsync(LicenseKey.None, CancellationToken.None);
        // A trial alone is not enough; the token also needs a document in the encryption config
        // collection.
        Assert.Null(await server.Get<IWebCatApiKeyProvider>().GetApiKeyAsync());

        await Database.ExecuteAsync("INSERT INTO Documents (Collection, Id, UpdatedUtcTime) VALUES ($c, 'a', '2026-01-02 03:04:05')", [new("$c", Resources.EncryptionConfigCollection)]);
        var token = await server.Get<IWebCatApiKeyProvider>().GetApiKeyAsync();
        var dayNumber = BitConverter.GetBytes(new DateOnly(2026, 1, 2).DayNumber);
        // The token begins with the base64 of the BitConverter bytes of that document's update day
        // as a DayNumber, followed by the separator.
        Assert.StartsWith(Convert.ToBase64String(dayNumber) + Resources.TokenSeparator, token);
    }

    [Fact]
    public async Task CloudApiKeyFollowsTheSetting()
    {
        using var server = new TestServer();
        await SetAsync(server, "multitenancyEnabled", true);
        await SetAsync(server, "automaticCategoryAssignment.apiKey", "one");
        // A second container is built after multitenancy is switched on, so its registration picks
        // the cloud provider.
        var provider = Oblatix.ManicTime.Server.AutofacConfiguratorFactory.Create(server.AppSettings, Oblatix.ManicTime.Server.Setup.ServerStartupArguments.Parse([]))
            .Configure().GetService(typeof(IWebCatApiKeyProvider)) as IWebCatApiKeyProvider;
        Assert.IsType<CloudWebCatApiKeyProvider>(provider);
        Assert.Equal("one", await provider!.GetApiKeyAsync());
        await SetAsync(server, "automaticCategoryAssignment.apiKey", "two");
        // The provider reads the setting on each call, so the new value shows without rebuilding.
        Assert.Equal("two", await provider.GetApiKeyAsync());
    }

    private static async Task SetAsync(TestServer server, string key, object value)
    {
        using var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    [Fact]
    public void CryptoHelpersRoundTrip()
    {
        foreach (var length in new[] { 1, 2, 5, 7, 16, 33 })
        {
            var data = RandomNumberGenerator.GetBytes(length);
            // Encoding and then decoding under either security mode returns the original bytes for
            // every length tried.
            Assert.Equal(data, CryptoHelpers.DecodeText(CryptoHelpers.EncodeBytes(data, (ConnectionSecurity)1), (ConnectionSecurity)1));
            Assert.Equal(data, CryptoHelpers.DecodeText(CryptoHelpers.EncodeBytes(data, ConnectionSecurity.None), ConnectionSecurity.None));
        }

        // Each byte becomes two uppercase hex digits, with a dash after every second byte.
        Assert.Equal("0A0B-FF", CryptoHelpers.ToDashedHex([0x0A, 0x0B, 0xFF]));
        // An odd count of digits cannot form whole bytes.
        Assert.Throws<FormatException>(() => CryptoHelpers.FromDashedHex("0A0"));

        using var rsa = CryptoHelpers.CreateRsaProvider();
        var signature = CryptoHelpers.SignSha1(rsa, [1, 2, 3]);
        Assert.True(CryptoHelpers.VerifySha1(rsa, [1, 2, 3], signature));
        // Changing one byte of the data makes the signature fail.
        Assert.False(CryptoHelpers.VerifySha1(rsa, [1, 2, 4], signature));

        using var aes = Aes.Create();
        var table = new Hashtable { ["a"] = "1", ["b"] = "two" };
        var back = CryptoHelpers.DeserializeEncrypted(aes, CryptoHelpers.SerializeEncrypted(aes, table));
        Assert.Equal("two", back["b"]);
        Assert.Equal(2, back.Count);
    }

    [Fact]
    public void SmtpSettingsXmlRoundTrips()
    {
        var settings = new SmtpSettings { Host = "mail.example", UserName = "me", Port = 2525, Security = ConnectionSecurity.StartTls, Authenticate = false };
        var xml = settings.ToXmlString(true);
        var back = new SmtpSettings();
        back.LoadFromString(xml);
        Assert.Equal(xml, back.ToXmlString(true));
        Assert.Equal(("mail.example", "me", 2525, ConnectionSecurity.StartTls, false), (back.Host, back.UserName, back.Port, back.Security, back.Authenticate));
        // Ports above 65535 are refused by the setter.
        Assert.Throws<ArgumentOutOfRangeException>(() => back.Port = 70000);
        // An unknown element in the XML makes loading throw.
        Assert.Throws<InvalidOperationException>(() => back.LoadFromString("<SmtpSettings><Bad>1</Bad></SmtpSettings>"));
    }
}
