#nullable enable
namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Type of license key entered (not the actual parsed license key).
/// </summary>
internal enum LicenseKeyType
{
    /// <summary>
    /// Written as the literal TEAM-AUTO; holds no id or secret.
    /// </summary>
    TeamAuto,
    Personal,
}
