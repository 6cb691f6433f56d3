using System.Security.Cryptography;

/// <summary>
/// Fills the encrypted-password fields of SMTP settings that have none: the (empty) password encrypted with the settings' RSA key, and a fresh IV.
/// </summary>
internal static class LazyLoader
{
    internal static void InitializeEmptyPassword(SmtpSettings settings)
    {
        settings.EncryptedPassword = settings.RsaProvider.Encrypt([], false);
        settings.EncryptionIv = RandomNumberGenerator.GetBytes(16);
    }
}
