/*
 * Pairs a license key with its parsed details; Default holds an inactive team key.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.Licensing;

internal record SmtpConfiguration(LicenseKey Key, LicenseInfo Result)
{
    public static SmtpConfiguration Default { get; } = new(new(LicenseKeyType.TeamAuto, null, null), new(false, null, null, CustomerName: null!));
}
