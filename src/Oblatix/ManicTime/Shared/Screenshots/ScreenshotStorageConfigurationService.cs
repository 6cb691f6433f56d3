namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>Where screenshots are stored unless the settings say otherwise.</summary>
    public static string DefaultProviderName { get; set; } = "LocalDisk";
}
