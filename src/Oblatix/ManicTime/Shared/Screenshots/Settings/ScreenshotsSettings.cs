/*
 * Reads and writes the screenshots settings under one key. Reading when nothing is stored gives
 * disabled settings with no folder and no limits.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

public record ScreenshotsSettings(bool Enabled, string? Dir, int? KeepDays, int? DaysLimitValue, bool DaysLimitEnabled);

/// <summary>
/// The "screenshots" object of the settings.
/// </summary>
public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this GlobalAppSettings.Updater updater, ScreenshotsSettings screenshotsSettings) =>
        updater.Set(Key, screenshotsSettings);

    /// <summary>
    /// Reads the current value through the updater and replaces only Enabled, so the folder and the
    /// day limits are kept.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettings.Updater updater, bool enabled) =>
        updater.Set(Key, updater.GetScreenshotsSettings() with { Enabled = enabled });
}
