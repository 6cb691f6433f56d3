using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using System.Security.Cryptography;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal static class DataProtectionExtensions {
    public static void AddAutofacKeyStore(this IServiceCollection services, IContainer container) {
        // On Windows nothing is registered here. The file-based key store below is only wired up
        // on other platforms.
        if (OperatingSystem.IsWindows()) {
            return;
        }

        services.AddDataProtection()
            .AddKeyManagementOptions(config => {
                // The framework's own key encryption is switched off because FileXmlRepository
                // encrypts each whole element through XmlEncryptionHelper.
                config.XmlEncryptor = new NullXmlEncryptor();
                // This resolves from the Autofac container when the options are built, so
                // FileXmlRepository must be registered there by then.
                config.XmlRepository = container.Resolve<FileXmlRepository>();
            });
    }
}

/// <summary>
/// Key and IV are process-wide. SetKey and SetIv must both run before any encrypt or decrypt, or an
/// InvalidOperationException is thrown.
/// </summary>
static class XmlEncryptionHelper
{
    private static Func<byte[]>? _key;
    private static Func<byte[]>? _iv;

    /// <summary>
    /// The delegate keeps the array reference, so later changes to the caller's array are seen
    /// here.
    /// </summary>
    public static void SetKey(byte[] key) => _key = () => key;
    public static void SetIv(byte[] iv) => _iv = () => iv;

    public static byte[] EncryptXml(XElement element)
    {
        if (_key == null || _iv == null)
            throw new InvalidOperationException("KEY or IV not set");

        using var aes = Aes.Create();
        // Aes.Create defaults to CBC with PKCS7 padding. A 16, 24 or 32 byte key selects AES-128,
        // 192 or 256, and the IV must be 16 bytes.
        using var encryptor = aes.CreateEncryptor(_key(), _iv());
        using var ms = new MemoryStream();
        using var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
        element.Save(cs);
        // This writes the padded last block. Without it the output is short and decryption fails.
        cs.FlushFinalBlock();
        var encryptedBytes = ms.ToArray();
        ms.Position = 0;
        return encryptedBytes;
    }
    
    
    public static XElement DecryptXml(byte[] storedPayload)
    {
        if (_key == null || _iv == null)
            throw new InvalidOperationException("SetKey and SetIV first");

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_key(), _iv());
        using var ms = new MemoryStream();
        // The stream decrypts in write mode: ciphertext goes in and plaintext lands in ms. A wrong
        // key or corrupt data throws at FlushFinalBlock.
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write);
        cs.Write(storedPayload);
        cs.FlushFinalBlock();
        ms.Position = 0;

        return XElement.Load(ms);
    }
}
/// <summary>
/// Stores one file per key, named friendlyName + ".xml.dat", under DataDir/ApplicationSecurity.
/// </summary>
internal class FileXmlRepository : IXmlRepository {
    private readonly IGlobalAppSettingsSnapshot _globalAppSettingsSnapshot;
    private readonly ILogger _logger;

    public FileXmlRepository(IGlobalAppSettingsSnapshot globalAppSettingsSnapshot, ILoggerFactory loggerFactory) {
        _globalAppSettingsSnapshot = globalAppSettingsSnapshot;
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }
    public IReadOnlyCollection<XElement> GetAllElements() {
        var dir = GetDir();
        if (!dir.Exists) {
            // A missing directory means no keys yet, so the result is empty.
            return [];
        }

        // Files that fail to read, decrypt or parse come back null and are left out.
        return dir.EnumerateFileSystemInfos("*.xml.dat", SearchOption.TopDirectoryOnly)
            .Select(GetFromFileSystemInfo)
            .Where(it => it != null)
            .Cast<XElement>()
            .ToArray();
    }
    public void StoreElement(XElement element, string friendlyName) {
        if (element == null!) {
            throw new ArgumentNullException(nameof(element));
        }

        // Only letters, digits and '-' are allowed, so the name cannot add path parts. "key-1a2b"
        // passes and "../x" fails.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(c => char.IsLetterOrDigit(c) || c == '-')) {
            throw new InvalidOperationException("Invalid friendlyName of the element: " + friendlyName + "!");
        }

        var dir = GetDir();
        if (!dir.Exists) {
            dir.Create();
        }

        var file = Path.Combine(dir.FullName, friendlyName + ".xml.dat");
        
        // Storing the same friendlyName again overwrites the existing file.
        File.WriteAllBytes(file, XmlEncryptionHelper.EncryptXml(element));
        _logger.LogInformation("Added key " + friendlyName + " to file " + file);
    }
    
    XElement? GetFromFileSystemInfo(FileSystemInfo info) => GetFromFile(info.FullName);
    XElement? GetFromFile(string file) {
        try {
            return 
               XmlEncryptionHelper.DecryptXml(File.ReadAllBytes(file));
        }
        catch (Exception ex) {
            // Any failure while reading, decrypting or parsing removes the file from disk.
            _logger.LogError(ex, "Error reading element from file {file}, this file will be deleted!", file);
            File.Delete(file);
            return null;
        }
    }

    DirectoryInfo GetDir() => new DirectoryInfo(Path.Combine(
        _globalAppSettingsSnapshot.DataDir(), "ApplicationSecurity"));
}
