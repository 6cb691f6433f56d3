using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Generates hash based on a user key (a kind of valid user identification).
/// </summary>
public static class LicenseKeyHashGenerator
{
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    /// <summary>
    /// Generates hash for the user key.
    /// </summary>
    public static string GenerateHash(string licenseKey)
    {
        // Hashes the UTF-8 bytes, so case and whitespace change the Base64 result.
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
