/*
 * Validates license keys offline against a built-in public RSA key. GetLicense needs both a name
 * and a key. It decodes the key text to bytes and splits off a trailing signature of KeySize / 8
 * bytes. It verifies the SHA1 signature over the bytes before it, then reads the seats, the expiry
 * day and the licensee name. A license is returned only when that name matches the given name,
 * ignoring case. ParseLicenseKey wraps GetLicense and turns a platform without SHA1 signature
 * support into null.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Validates license keys: base32 text holding seats (2 bytes), expiry day number (4 bytes, 0 for none) and the
/// licensee's name, followed by the SHA1 signature of those bytes made with the product's private RSA key.
/// </summary>
internal class LicenseDataProvider
{
    // The product's public key; its private half is not part of this project, so no key can be made here.
    private const string PublicKeyXml = "<PublicKey><Modulus>tm11j8MegG6zInqoK4TYfdcgtoKdNkixspQfAair5sFu7do5yymwbkbXle0NDvD7zf76tA8iGKRCHbN+6BDcyKUDDhjMTBD+xd6WXKvl3zL/69jv5QZY98Jw82YV1HefmUqvOQoWlLe1duyl/SrXiKsXE/D3U5CwT2L4g6D5XL8=</Modulus><Exponent>AQAB</Exponent></PublicKey>";
    /// <summary>
    /// The header is 2 bytes of seats followed by 4 bytes of expiry day number.
    /// </summary>
    private const int HeaderLength = 6;

    public LicenseInfo? ParseLicenseKey(string? licenseId, string? licenseSecret)
    {
        try
        {
            return GetLicense(licenseId, licenseSecret);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            return null;
        }
    }

    public LicenseInfo? GetLicense(string? licenseName, string? licenseKey)
    {
        if (string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey))
        {
            return null;
        }

        var license = Read(licenseKey);
        // ProductName holds the licensee name read from the key, so this compares the given name
        // with the signed one.
        if (license == null || !string.Equals(license.Value.License.ProductName, licenseName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var expiresOn = license.Value.ExpiresOn;
        // A license is expired when its day is before today's UTC date. With no expiry, the lifted
        // comparison with null is false, so such a license is never expired.
        return new LicenseInfo(expiresOn < DateOnly.FromDateTime(DateTime.UtcNow), expiresOn, license.Value.License.Quantity, license.Value.License.ProductName);
    }

    private static (CustomLicense License, DateOnly? ExpiresOn)? Read(string licenseKey)
    {
        byte[] bytes;
        try
        {
            // Malformed key text yields null instead of an exception.
            bytes = CryptoHelpers.DecodeText(licenseKey, (ConnectionSecurity)1);
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }

        using var provider = CryptoHelpers.CreateRsaProvider();
        using (var reader = XmlReader.Create(new StringReader(PublicKeyXml)))
        {
            CryptoHelpers.ReadRsaKeyXml(provider, reader, "PublicKey");
        }

        // For a 1024-bit key the signature is 128 bytes, so a key must decode to more than 6 + 128
        // = 134 bytes, which leaves at least one byte of name.
        var signatureLength = provider.KeySize / 8;
        if (bytes.Length <= HeaderLength + signatureLength)
        {
            return null;
        }

        var data = bytes[..^signatureLength];
        try
        {
            if (!CryptoHelpers.VerifySha1(provider, data, bytes[^signatureLength..]))
            {
                return null;
            }
        }
        catch (CryptographicException ex)
        {
            // Only ParseLicenseKey turns this exception into null; direct callers of GetLicense
            // receive it.
            throw new SHA1EncryptionNotSupportedException("SHA1 signatures are not supported on this platform.", ex);
        }

        // The 4 bytes after the seats are a DateOnly day number, counted from 0001-01-01, where 0
        // means no expiry. Both fields use BitConverter, so they are read in the machine's byte
        // order.
        var days = BitConverter.ToInt32(data, 2);
        // The name is every byte of data after the 6-byte header, read as UTF-8.
        var name = Encoding.UTF8.GetString(data, HeaderLength, data.Length - HeaderLength);
        return (new CustomLicense(licenseKey, BitConverter.ToUInt16(data, 0), name), days == 0 ? null : DateOnly.FromDayNumber(days));
    }
}
