using System.Collections.Generic;

/// <summary>
/// The strings of CryptoHelpers and SmtpSettings, by id (a write id and its read id hold the same name).
/// </summary>
internal static class StringLookup
{
    /// <summary>
    /// Both 7489 and 7320 point at this one constant, so the two ids can never return different
    /// alphabets.
    /// </summary>
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Where a name appears under two ids, both ids must be changed together. Otherwise a value
    /// written under one id is not found when it is read back under the other.
    /// </summary>
    private static readonly Dictionary<int, string> Values = new()
    {
        [7647] = " \r\n\t",
        [7636] = " \r\n\t",
        [7618] = "Modulus",
        [7471] = "Modulus",
        [7625] = "Exponent",
        [7463] = "Exponent",
        [7482] = "P",
        [7487] = "Q",
        [7469] = "D",
        [7466] = "DP",
        [7433] = "DP",
        [7484] = "DQ",
        [7436] = "DQ",
        [7473] = "InverseQ",
        [7440] = "InverseQ",
        [7439] = "Unexpected element '{0}' in the RSA key.",
        [7531] = "-",
        [7533] = "X2",
        [7520] = "- \r\n\t",
        [7526] = "The text is not a valid hex string.",
        [7489] = Base32Alphabet,
        [7320] = Base32Alphabet,
        [7330] = "- \r\n\t",
        [7417] = "RSA is not supported on this platform.",
        [7381] = "Values",
        [7372] = "Values",
        [7363] = ".dll.licenses",
        [7217] = ".exe.licenses",
        [7215] = ": ",
        [5513] = "value",
        [5509] = "The port must be between 7 and 65535.",
        [5263] = "SmtpSettings",
        [5344] = "Host",
        [5598] = "Host",
        [5332] = "UserName",
        [5426] = "UserName",
        [5179] = "RsaKey",
        [5578] = "RsaKey",
        [5235] = "EncryptedPassword",
        [5410] = "EncryptedPassword",
        [5137] = "EncryptionIv",
        [5394] = "EncryptionIv",
        [5122] = "Port",
        [5574] = "Port",
        [5204] = "UseSsl",
        [5379] = "UseSsl",
        [5053] = "Security",
        [5495] = "Security",
        [5034] = "Authenticate",
        [5476] = "Authenticate",
        [5458] = "Unexpected element '{0}' in the SMTP settings.",
    };

    /// <summary>
    /// The indexer throws KeyNotFoundException for an id that is not listed; there is no fallback
    /// text.
    /// </summary>
    internal static string ywn(int id) => Values[id];
}
