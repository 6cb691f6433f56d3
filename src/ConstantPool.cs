using System.Collections.Generic;

/// <summary>
/// The integer constants of CryptoHelpers and SmtpSettings, by id.
/// </summary>
internal static class ConstantPool
{
    private static readonly Dictionary<int, int> Values = new()
    {
        [0] = 0,
        [2] = 1,
        [7] = 7, // "Modulus".Length; lowest SMTP port
        [8] = 65535, // highest SMTP port
        [9] = 0, // encryption code without authentication
        [10] = 65521, // checksum modulus; encryption code with authentication
        [13] = 'P',
        [15] = 'D',
        [16] = 8, // bits per byte; "InverseQ".Length, "Exponent".Length
        [18] = 2, // hex characters per byte; "DP".Length
        [19] = sizeof(int),
        [20] = 3, // 8 - 5: shift to the upper five bits of a byte
        [23] = 10, // bits held by two base32 symbols
        [25] = 1000, // hash buckets
        [26] = 'E',
        [27] = 'I',
        [28] = 'Q',
        [29] = 515, // NumberStyles.HexNumber
        [30] = 5, // bits per base32 symbol
        [31] = 31, // shift count mask
        [32] = 16, // bits of two bytes
        [33] = '-',
        [34] = 1024, // RSA key size
        [35] = 5381, // hash seed
    };

    internal static int ywt(int id) => Values[id];
}
