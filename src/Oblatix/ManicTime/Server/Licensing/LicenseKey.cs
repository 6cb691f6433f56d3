/*
 * Converts the stored license setting text to a LicenseKey and back. Parse returns null for blank
 * text, maps exactly "TEAM-AUTO" to the team kind with no parts, and splits any other text at ':'
 * into a personal id and secret; Format rebuilds the same text.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Represents a license key parsed from the dynamic settings.
/// </summary>
internal record LicenseKey(LicenseKeyType Kind, string? LicenseId, string? LicenseSecret)
{
    public static readonly LicenseKey None = new(LicenseKeyType.TeamAuto, null, null);

    /// <summary>
    /// Both parts are trimmed, so Parse(" abc : xyz ") yields id "abc" and secret "xyz", which
    /// Format writes back as "abc:xyz".
    /// </summary>
    public string? LicenseId { get; } = LicenseId?.Trim();

    public string? LicenseSecret { get; } = LicenseSecret?.Trim();

    public static LicenseKey Create(string licenseId, string licenseSecret)
    {
        return new LicenseKey(LicenseKeyType.Personal, licenseId, licenseSecret);
    }

    public static LicenseKey? Parse(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        if (content == "TEAM-AUTO")
            return new LicenseKey(LicenseKeyType.TeamAuto, LicenseId: null, LicenseSecret: null);

        string[] splitContent = content.Split(':');
        return new LicenseKey(LicenseKeyType.Personal, splitContent[0], splitContent[1]);
    }

    public string Format()
    {
        // A personal key with an empty or null id or secret formats as an empty string.
        return Kind switch
        {
            LicenseKeyType.TeamAuto => "TEAM-AUTO",
            LicenseKeyType.Personal when !string.IsNullOrEmpty(LicenseId) && !string.IsNullOrEmpty(LicenseSecret) => $"{LicenseId}:{LicenseSecret}",
            _ => string.Empty,
        };
    }
}
