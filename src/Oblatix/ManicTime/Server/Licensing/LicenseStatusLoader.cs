/*
 * Reads the licensing entry from the global client settings snapshot and turns it into a license
 * status. A blank entry yields null, and a team entry yields the shared default. A personal key
 * goes to the data provider, and a null result from the provider also yields null.
 */
#nullable enable
using Dtos = Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Licensing;

internal class LicenseStatusLoader
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly LicenseDataProvider licenseDataProvider;

    public LicenseStatusLoader(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
    {
        this.globalAppSettings = globalAppSettings;
        this.licenseDataProvider = licenseDataProvider;
    }

    public global::SmtpConfiguration? GetLicenseStatus()
    {
        Dtos.ClientSettingsDto? settingsDto = globalAppSettings
            .GetSnapshotForGlobalScope()
            .GetClientSettings()
            .DeserializeGlobal();

        var licensingSettings = settingsDto?.Licensing;
        NullGuard.Check(licensingSettings);
        LicenseKey? key = LicenseKey.Parse(licensingSettings?.License);
        if (key == null)
            return null;

        // Team keys never reach the provider.
        if (key.Kind == LicenseKeyType.TeamAuto)
            return global::SmtpConfiguration.Default;

        LicenseInfo? info = licenseDataProvider.ParseLicenseKey(key.LicenseId, key.LicenseSecret);
        if (info == null)
            return null;

        // Pairs the personal key with the details the provider parsed from it.
        return new global::SmtpConfiguration(key, info);
    }
}
