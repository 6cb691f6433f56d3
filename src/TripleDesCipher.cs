/*
 * Encrypts and decrypts strings with Triple DES, using the key and IV given to SetKey and SetIv;
 * plaintext is UTF-8 and ciphertext is Base64. Both setters must be called first, or each
 * operation throws InvalidOperationException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]> _getKey;
    private static Func<byte[]> _getIv;

    internal static void SetKey(byte[] key)
    {
        _getKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _getIv = () => iv;
    }

    internal static string Encrypt(string value)
    {
        CheckKeyAndIvInitialized();
        using var des = TripleDES.Create();
        // TripleDES.Create defaults to CBC mode with PKCS7 padding, so the output is padded to the
        // next full 8-byte block: 5 input bytes give 8, and 8 give 16.
        using var encryptor = des.CreateEncryptor(_getKey(), _getIv());
        var inputBytes = Encoding.UTF8.GetBytes(value);
        var transformedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
        return Convert.ToBase64String(transformedBytes);
    }

    internal static string Decrypt(string value)
    {
        CheckKeyAndIvInitialized();
        using var des = TripleDES.Create();
        using var decryptor = des.CreateDecryptor(_getKey(), _getIv());
        var bytes = Convert.FromBase64String(value);
        var transformedBytes = decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(transformedBytes);
    }

    private static void CheckKeyAndIvInitialized()
    {
        if (_getKey == null || _getIv == null)
        {
            throw new InvalidOperationException("Password is not initialized.");
        }
    }
}
