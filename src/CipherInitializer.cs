/*
 * Supplies fixed key and IV bytes to TripleDesCipher and XmlEncryptionHelper; LoadKey and LoadIv
 * must both run before TripleDesCipher can encrypt or decrypt.
 */
using System;
using System.Linq;

internal static class CipherInitializer
{
    internal static void LoadKey()
    {
        var key = "PLACEHOLDER_KEY_24_CHARS";
        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetKey(Convert.FromBase64String("PLACEHOLDERXMLKEYBASE64APLACEHOLDERXMLKEYBA="));
    }

    internal static void LoadIv()
    {
        var iv = "IV_PHOLD";
        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        XmlEncryptionHelper.SetIv(Convert.FromBase64String("PLACEHOLDERXMLIVPLACEA=="));
    }
}
