/// <summary>
/// Pairs a LicenseKey with a LicenseInfo, and Default uses LicenseKey.None.
/// </summary>
internal record SmtpConfiguration(LicenseKey Provider, LicenseInfo Options)
{
    public static readonly SmtpConfiguration Default =
        new SmtpConfiguration(LicenseKey.None, new LicenseInfo(false, null, 102, null));
}
