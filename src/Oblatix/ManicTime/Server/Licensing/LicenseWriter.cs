/*
 * Writes a license key into the global server settings, in the nested clientSettings object. It
 * takes the settings update lock, sets the formatted key and commits, which saves the settings
 * file and publishes a new snapshot.
 */
#nullable enable
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Saves the entered license key as the client settings' Licensing.License.
/// </summary>
internal class LicenseWriter
{
    private readonly GlobalAppSettings _globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public async Task WriteLicenseAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        // The using releases the update lock even when the commit throws. Nothing reaches the file
        // or the published snapshot until CommitAsync runs.
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        updater.Set("clientSettings.licensing.license", licenseKey.Format());
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
