/*
 * Typed reads of individual settings keys on any snapshot or updater.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Typed reads of the keys of the settings object.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Never null, because "dataDir" is served from the folder path rather than from the JSON.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("dataDir")!;

    /// <summary>
    /// Without "logsDir", logs go to the Logs folder inside the data folder.
    /// </summary>
    public static string LogsDir(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("logsDir") ?? Path.Combine(settings.DataDir(), "Logs");

    /// <summary>
    /// The value must be exactly yyyy-MM-dd, or FormatException is thrown. The result has an
    /// unspecified DateTimeKind.
    /// </summary>
    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("minActivityDate") is { } date
            ? DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;

    public static JObject? GetClientSettings(this IGlobalAppSettingsSnapshot settings) => settings.Get<JObject>("clientSettings");

    /// <summary>
    /// Null client settings deserialize to a new, default DTO.
    /// </summary>
    public static ClientSettingsDto DeserializeGlobal(this JObject? clientSettings) => clientSettings?.ToObject<ClientSettingsDto>() ?? new();
}
