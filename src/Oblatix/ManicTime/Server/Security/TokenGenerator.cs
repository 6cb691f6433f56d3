/*
 * Random tokens, passwords and password-reset secrets from the cryptographic random generator.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give 64 uppercase hex characters.
    /// </summary>
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

public record PasswordResetSecret(string Query, string Secret);

public static class PasswordResetter
{
    /// <summary>
    /// Twelve characters drawn from the listed alphabet.
    /// </summary>
    public static string GenerateRandomPassword() => RandomNumberGenerator.GetString("abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12);

    /// <summary>A secret for the user, and the form of it that the store keeps.</summary>
    public static PasswordResetSecret GeneratePasswordResetSecret()
    {
        // 16 random bytes give 32 hex characters. The plain secret goes to the user, and the
        // TripleDesCipher form is stored.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return new PasswordResetSecret(TripleDesCipher.Encrypt(secret), secret);
    }
}
