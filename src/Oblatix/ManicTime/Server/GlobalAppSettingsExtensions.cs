using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Server settings read from (and written to) the settings object.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("authenticationType") ?? "ManicTime";

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("multitenancyEnabled");

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? [];

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettings.Updater updater, List<CustomWorkTime> customWorkTimes) =>
        updater.Set("workTime.customWorkTime", customWorkTimes);
}

/// <summary>
/// Work time that applies to some users instead of the default; fields other than Users are kept as they are.
/// </summary>
public class CustomWorkTime
{
    public int[] Users { get; set; } = [];

    [JsonExtensionData]
    public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();
}
