/*
 * Gathers static helpers for RSA keys, symmetric encryption and turning bytes into readable text.
 * CreateRsaProvider supplies the RSA instance, which then signs and verifies data, reads and
 * writes key XML, and wraps a symmetric algorithm's Key and IV as Base64. That symmetric algorithm
 * in turn encrypts plain strings or a string table written as XML. Bytes become text either as
 * grouped hex or in a Base32 alphabet, chosen by a ConnectionSecurity value. Two static flags are
 * shared by every caller: LogErrors governs failed deletes, and ForceCspProvider governs how RSA
 * providers are created.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

#pragma warning disable 1591 // disable warnings on XmlDoc comments
#pragma warning disable 675
#pragma warning disable 1574
#pragma warning disable 618

internal static class CryptoHelpers
{
    /// <summary>
    /// Read by DeleteFileSafely: when true, a failed delete is traced and swallowed; when false,
    /// the exception is rethrown to the caller.
    /// </summary>
    private static bool logErrors = true;

    public static bool LogErrors { get => logErrors; set => logErrors = value; }

    /// <summary>
    /// Read by CreateRsaProvider: when true, it skips the plain constructor and goes straight to
    /// the CSP machine key store, which works only on Windows.
    /// </summary>
    private static bool forceCspProvider = false;

    public static bool ForceCspProvider { get => forceCspProvider; set => forceCspProvider = value; }

    /// <summary>
    /// Maps a string to a short decimal bucket label, so equal strings always give the same label.
    /// </summary>
    public static string HashToBucketString(string value)
    {
        // A null value gets a fixed hash instead of calling ComputeStringHash, which would throw
        // on null.
        int hash = value == null ? ConstantPool.ywt(0) : ComputeStringHash(value);
        // In C# a remainder keeps the dividend's sign (for example, -7 % 5 is -2), so Math.Abs
        // folds negative hashes into the same non-negative range (-2 becomes 2).
        hash = Math.Abs(hash % ConstantPool.ywt(25));
        return hash.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns a copy of value without any character that occurs in characters. A null value
    /// returns null, which callers such as FromDashedHex rely on; a null characters string with
    /// non-null value throws when IndexOf is called.
    /// </summary>
    public static string StripCharacters(string value, string characters)
    {
        if (value == null) { return null; }
        StringBuilder result = new StringBuilder();
        for (int i = ConstantPool.ywt(0); i < value.Length; i += ConstantPool.ywt(2))
        {
            char current = value[i];
            if (characters.IndexOf(current, ConstantPool.ywt(0)) < ConstantPool.ywt(0))
            {
                result.Append(current);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Reads the current element's text and moves the reader past it, which lets ReadRsaKeyXml loop
    /// through sibling elements. The listed characters are stripped before decoding, and
    /// Convert.FromBase64String throws FormatException if what remains is not valid Base64.
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader reader)
    {
        string text = reader.ReadElementString();
        return Convert.FromBase64String(StripCharacters(text, StringLookup.ywn(7647)));
    }

    /// <summary>
    /// Same as ReadBase64Element, but ReadElementString(name) also throws XmlException unless the
    /// current element has the given name.
    /// </summary>
    public static byte[] ReadBase64NamedElement(XmlReader reader, string name)
    {
        string text = reader.ReadElementString(name);
        return Convert.FromBase64String(StripCharacters(text, StringLookup.ywn(7636)));
    }

    public static void WriteBase64Element(XmlWriter writer, string name, byte[] data)
    {
        writer.WriteElementString(name, Convert.ToBase64String(data));
    }

    /// <summary>
    /// Writes one wrapper element holding Base64 children for modulus and exponent, plus the six
    /// CRT and private-exponent fields only when includePrivateParameters is true.
    /// ExportParameters(true) throws if the provider holds only a public key. The child names
    /// written here must be ones ReadRsaKeyXml recognises, or reading the block back throws.
    /// </summary>
    public static void WriteRsaKeyXml(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        RSAParameters parameters = provider.ExportParameters(includePrivateParameters);
        writer.WriteStartElement(elementName);
        WriteBase64Element(writer, StringLookup.ywn(7618), parameters.Modulus);
        WriteBase64Element(writer, StringLookup.ywn(7625), parameters.Exponent);
        if (includePrivateParameters)
        {
            WriteBase64Element(writer, StringLookup.ywn(7482), parameters.P);
            WriteBase64Element(writer, StringLookup.ywn(7487), parameters.Q);
            WriteBase64Element(writer, StringLookup.ywn(7466), parameters.DP);
            WriteBase64Element(writer, StringLookup.ywn(7484), parameters.DQ);
            WriteBase64Element(writer, StringLookup.ywn(7473), parameters.InverseQ);
            WriteBase64Element(writer, StringLookup.ywn(7469), parameters.D);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Reads a wrapper element whose children may appear in any order, filling matching
    /// RSAParameters fields and then importing them. Children that never appear leave their field
    /// null, and ImportParameters decides whether the result is usable.
    /// </summary>
    public static void ReadRsaKeyXml(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
    {
        RSAParameters parameters = default(RSAParameters);
        reader.ReadStartElement(elementName);
        // Each recognised child is consumed by ReadBase64Element before the continue, so the loop
        // ends only at the wrapper's end tag.
        while (reader.IsStartElement())
        {
            string name = reader.Name;
            if (name != null)
            {
                int length = name.Length;
                // Names are first split by length and then by one character, so the full string
                // comparison runs only for likely candidates.
                if (length <= ConstantPool.ywt(18))
                {
                    // For names of this length, only the first character is checked, with no full
                    // string comparison.
                    if (length == ConstantPool.ywt(2))
                    {
                        char first = name[ConstantPool.ywt(0)];
                        if (first == ConstantPool.ywt(15))
                        {
                            parameters.D = ReadBase64Element(reader);
                            continue;
                        }

                        if (first == ConstantPool.ywt(13))
                        {
                            parameters.P = ReadBase64Element(reader);
                            continue;
                        }

                        if (first == ConstantPool.ywt(28))
                        {
                            parameters.Q = ReadBase64Element(reader);
                            continue;
                        }
                    }
                    else if (length == ConstantPool.ywt(18))
                    {
                        char second = name[ConstantPool.ywt(2)];
                        if (second == ConstantPool.ywt(13) && name == StringLookup.ywn(7433))
                        {
                            parameters.DP = ReadBase64Element(reader);
                            continue;
                        }

                        if (second == ConstantPool.ywt(28) && name == StringLookup.ywn(7436))
                        {
                            parameters.DQ = ReadBase64Element(reader);
                            continue;
                        }
                    }
                }
                else if (length == ConstantPool.ywt(7))
                {
                    if (name == StringLookup.ywn(7471))
                    {
                        parameters.Modulus = ReadBase64Element(reader);
                        continue;
                    }
                }
                else if (length == ConstantPool.ywt(16))
                {
                    char first = name[ConstantPool.ywt(0)];
                    if (first == ConstantPool.ywt(27) && name == StringLookup.ywn(7440))
                    {
                        parameters.InverseQ = ReadBase64Element(reader);
                        continue;
                    }

                    if (first == ConstantPool.ywt(26) && name == StringLookup.ywn(7463))
                    {
                        parameters.Exponent = ReadBase64Element(reader);
                        continue;
                    }
                }
            }

            // Any child that is not recognised, including one with a null name, falls through to
            // here and stops the import with an InvalidOperationException naming that element.
            string message = StringLookup.ywn(7439);
            throw new InvalidOperationException(string.Format(message, reader.Name));
        }

        reader.ReadEndElement();
        provider.ImportParameters(parameters);
    }

    /// <summary>
    /// Formats each byte with a fixed format string and puts a separator before every group after
    /// the first. An empty array gives an empty string; a null array throws.
    /// </summary>
    public static string ToDashedHex(byte[] data)
    {
        StringBuilder result = new StringBuilder();
        for (int i = ConstantPool.ywt(0); i < data.Length; i += ConstantPool.ywt(2))
        {
            if (i > ConstantPool.ywt(0) && i % ConstantPool.ywt(18) == 0)
            {
                result.Append(StringLookup.ywn(7531));
            }

            result.Append(data[i].ToString(StringLookup.ywn(7533), CultureInfo.InvariantCulture));
        }

        return result.ToString();
    }

    /// <summary>
    /// Reverses ToDashedHex: separators are stripped, and each fixed-width slice of the remainder
    /// is parsed as one byte.
    /// </summary>
    public static byte[] FromDashedHex(string text)
    {
        string hex = StripCharacters(text, StringLookup.ywn(7520));
        // Because StripCharacters returns null for null input, a null text ends here as a
        // FormatException, not a NullReferenceException. Text left with an incomplete final slice
        // is rejected the same way.
        if (hex == null || hex.Length % ConstantPool.ywt(18) != 0)
        {
            throw new FormatException(StringLookup.ywn(7526));
        }

        byte[] result = new byte[PassThrough(hex.Length / ConstantPool.ywt(18))];
        int byteIndex = ConstantPool.ywt(0);
        int charIndex = ConstantPool.ywt(0);
        for (; charIndex < hex.Length; byteIndex += ConstantPool.ywt(2))
        {
            string pair = hex.Substring(charIndex, ConstantPool.ywt(18));
            // byte.Parse throws FormatException for a slice with characters the given NumberStyles
            // does not allow.
            result[byteIndex] = byte.Parse(pair, (NumberStyles)ConstantPool.ywt(29), CultureInfo.InvariantCulture);
            charIndex += ConstantPool.ywt(18);
        }

        return result;
    }

    /// <summary>
    /// Packs the bytes into fixed-width symbols taken from an alphabet string. bitPosition tracks
    /// where the next symbol starts within data[index], and index moves on only when that byte's
    /// bits are used up.
    /// </summary>
    public static string ToBase32(byte[] data)
    {
        StringBuilder result = new StringBuilder();
        int bitPosition = ConstantPool.ywt(30);
        int index = ConstantPool.ywt(0);
        while (index < data.Length)
        {
            byte symbol;
            // Three cases: the symbol runs past the end of the current byte and takes its top bits
            // from the next byte; it ends exactly at the byte boundary; or it lies wholly inside
            // the current byte, so index stays put.
            if (bitPosition > ConstantPool.ywt(16))
            {
                symbol = (byte)(data[index++] >> (bitPosition - ConstantPool.ywt(30) & ConstantPool.ywt(31)));
                // At the last byte there is no next byte, so the symbol keeps only the bits that
                // remain and its upper part stays zero.
                if (index != data.Length)
                {
                    // The inner (byte) cast drops the bits shifted above eight, which are the ones
                    // already used, before shifting the rest into place.
                    symbol = (byte)((byte)(data[index] << (ConstantPool.ywt(32) - bitPosition & ConstantPool.ywt(31))) >> ConstantPool.ywt(20) | symbol);
                }

                bitPosition -= ConstantPool.ywt(20);
            }
            else if (bitPosition == ConstantPool.ywt(16))
            {
                symbol = (byte)(data[index++] >> ConstantPool.ywt(20));
                bitPosition -= ConstantPool.ywt(20);
            }
            else
            {
                symbol = (byte)((byte)(data[index] << (ConstantPool.ywt(16) - bitPosition & ConstantPool.ywt(31))) >> ConstantPool.ywt(20));
                bitPosition += ConstantPool.ywt(30);
            }

            result.Append(StringLookup.ywn(7489)[symbol]);

            // A group separator is added each time the output length reaches a multiple of the
            // group size.
            int groupLength = result.Length + ConstantPool.ywt(2);
            if (groupLength > ConstantPool.ywt(0) && groupLength % ConstantPool.ywt(30) == 0)
            {
                result.Append((char)ConstantPool.ywt(33));
            }
        }

        // If the last symbol completed a group, a separator was appended after it; removing it
        // keeps the text from ending in a separator. An empty input skips this because of the
        // length check.
        if (result.Length > ConstantPool.ywt(0) && result[result.Length - ConstantPool.ywt(2)] == ConstantPool.ywt(33))
        {
            result.Remove(result.Length - ConstantPool.ywt(2), ConstantPool.ywt(2));
        }

        return result.ToString();
    }

    /// <summary>
    /// Reverses ToBase32: the output size comes from the cleaned text length times the bits per
    /// symbol, divided by eight bits per byte. Integer division drops any leftover bits that cannot
    /// fill a byte.
    /// </summary>
    public static byte[] FromBase32(string text)
    {
        text = StripCharacters(text, StringLookup.ywn(7330));
        // Uppercasing makes lower-case input decode the same as upper-case input.
        text = text.ToUpper();
        int length = text.Length * ConstantPool.ywt(30) / ConstantPool.ywt(16);
        byte[] result = new byte[length];
        // Short text fits in one byte built from its first two symbols, so it skips the buffered
        // loop.
        if (text.Length < ConstantPool.ywt(20))
        {
            result[ConstantPool.ywt(0)] = (byte)(StringLookup.ywn(7320).IndexOf(text[ConstantPool.ywt(0)]) | StringLookup.ywn(7320).IndexOf(text[ConstantPool.ywt(2)]) << ConstantPool.ywt(30));
            return result;
        }

        // buffer holds not-yet-emitted bits with the oldest in the low positions; bitCount tracks
        // how many are valid.
        int buffer = StringLookup.ywn(7320).IndexOf(text[ConstantPool.ywt(0)]) | StringLookup.ywn(7320).IndexOf(text[ConstantPool.ywt(2)]) << ConstantPool.ywt(30);
        int index = ConstantPool.ywt(0);
        int position = ConstantPool.ywt(18);
        int bitCount = ConstantPool.ywt(23);
        for (; index < result.Length; index += ConstantPool.ywt(2))
        {
            // Each output byte takes the low eight bits of buffer, which are then shifted out.
            result[index] = (byte)buffer;
            buffer = buffer >> ConstantPool.ywt(16);
            bitCount -= ConstantPool.ywt(16);
            // New symbols are added above the valid bits until at least a byte's worth is buffered
            // or the text runs out.
            for (; bitCount < ConstantPool.ywt(16) && position < text.Length; bitCount += ConstantPool.ywt(30))
            {
                buffer = buffer | StringLookup.ywn(7320).IndexOf(text[position++]) << (bitCount & ConstantPool.ywt(31));
            }
        }

        return result;
    }

    /// <summary>
    /// One ConnectionSecurity value selects Base32 and every other value selects dashed hex.
    /// DecodeText must be called with the same choice, or the text is misread or rejected.
    /// </summary>
    public static string EncodeBytes(byte[] data, ConnectionSecurity encoding)
    {
        if ((int)encoding == ConstantPool.ywt(2))
        {
            return ToBase32(data);
        }

        return ToDashedHex(data);
    }

    public static byte[] DecodeText(string text, ConnectionSecurity encoding)
    {
        if ((int)encoding == ConstantPool.ywt(2))
        {
            return FromBase32(text);
        }

        return FromDashedHex(text);
    }

    /// <summary>
    /// Tries the plain constructor first, unless ForceCspProvider is set. Any exception there is
    /// swallowed, and the provider is then created in the CSP machine key store, which is available
    /// only on Windows. Elsewhere an InvalidOperationException is thrown. The caller owns the
    /// returned provider.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider provider = null;
        if (!ForceCspProvider)
        {
            try
            {
                provider = new RSACryptoServiceProvider(ConstantPool.ywt(34));
            }
            catch
            {
            }
        }

        if (provider == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new InvalidOperationException(StringLookup.ywn(7417));
            }

            CspParameters parameters = new CspParameters();
            parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            provider = new RSACryptoServiceProvider(ConstantPool.ywt(34), parameters);
        }

        return provider;
    }

    /// <summary>
    /// Signs the SHA-1 digest of data, not data itself, so VerifySha1 must be given the same bytes
    /// to recompute a matching digest.
    /// </summary>
    public static byte[] SignSha1(RSACryptoServiceProvider provider, byte[] data)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(data);
        return provider.SignHash(hash, null);
    }

    /// <summary>
    /// Returns true only if signature verifies against a fresh SHA-1 digest of data under the
    /// provider's key.
    /// </summary>
    public static bool VerifySha1(RSACryptoServiceProvider provider, byte[] data, byte[] signature)
    {
        SHA1 sha1 = SHA1.Create();
        byte[] hash = sha1.ComputeHash(data);
        return provider.VerifyHash(hash, null, signature);
    }

    /// <summary>
    /// Produces Base64 of this layout: key length prefix, RSA-encrypted Key, IV length prefix,
    /// RSA-encrypted IV. The false argument selects PKCS#1 v1.5 padding, so DecryptSymmetricKey
    /// must use the same setting and the matching private key.
    /// </summary>
    public static string EncryptSymmetricKey(RSACryptoServiceProvider provider, SymmetricAlgorithm algorithm)
    {
        MemoryStream stream = new MemoryStream();
        byte[] encryptedKey = provider.Encrypt(algorithm.Key, false);
        byte[] encryptedIV = provider.Encrypt(algorithm.IV, false);
        int keyLength = encryptedKey.Length;
        // BitConverter writes the length in the machine's byte order, so both ends must share that
        // byte order for the prefix to decode.
        stream.Write(BitConverter.GetBytes(keyLength), ConstantPool.ywt(0), ConstantPool.ywt(19));
        stream.Write(encryptedKey, ConstantPool.ywt(0), encryptedKey.Length);
        int ivLength = encryptedIV.Length;
        stream.Write(BitConverter.GetBytes(ivLength), ConstantPool.ywt(0), ConstantPool.ywt(19));
        stream.Write(encryptedIV, ConstantPool.ywt(0), encryptedIV.Length);
        stream.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Reads the layout written by EncryptSymmetricKey in the same order, then sets Key before IV
    /// on the given algorithm. The decrypted lengths must be valid key and block sizes for that
    /// algorithm, or the setters throw.
    /// </summary>
    public static void DecryptSymmetricKey(RSACryptoServiceProvider provider, SymmetricAlgorithm algorithm, string encoded)
    {
        byte[] data = Convert.FromBase64String(encoded);
        MemoryStream stream = new MemoryStream(data);
        byte[] lengthBuffer = new byte[ConstantPool.ywt(19)];
        stream.Read(lengthBuffer, ConstantPool.ywt(0), ConstantPool.ywt(19));
        int keyLength = BitConverter.ToInt32(lengthBuffer, ConstantPool.ywt(0));
        byte[] encryptedKey = new byte[keyLength];
        stream.Read(encryptedKey, ConstantPool.ywt(0), keyLength);
        stream.Read(lengthBuffer, ConstantPool.ywt(0), ConstantPool.ywt(19));
        int ivLength = BitConverter.ToInt32(lengthBuffer, ConstantPool.ywt(0));
        byte[] encryptedIV = new byte[ivLength];
        stream.Read(encryptedIV, ConstantPool.ywt(0), encryptedIV.Length);
        algorithm.Key = provider.Decrypt(encryptedKey, false);
        algorithm.IV = provider.Decrypt(encryptedIV, false);
    }

    /// <summary>
    /// Writes each table entry as an element named by the key's ToString under one root, encrypting
    /// as it writes. A null value throws when ToString is called.
    /// </summary>
    public static byte[] SerializeEncrypted(SymmetricAlgorithm algorithm, Hashtable values)
    {
        MemoryStream memoryStream = new MemoryStream();
        CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
        XmlTextWriter writer = new XmlTextWriter(cryptoStream, Encoding.UTF8);
        writer.WriteStartElement(StringLookup.ywn(7381));
        foreach (DictionaryEntry entry in values)
        {
            writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
        }

        writer.WriteEndElement();
        // The order matters: closing the writer flushes the XML into the crypto stream, and
        // closing the crypto stream writes the final padded block. Only after that does ToArray
        // return the full ciphertext. ToArray still works after the memory stream is closed.
        writer.Close();
        cryptoStream.Close();
        memoryStream.Flush();
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Decrypts with the algorithm's current Key and IV and reads the root's child elements back
    /// into a table of strings. If two children share a name, the later one wins.
    /// </summary>
    public static Hashtable DeserializeEncrypted(SymmetricAlgorithm algorithm, byte[] data)
    {
        Hashtable values = new Hashtable();
        using (MemoryStream memoryStream = new MemoryStream(data))
        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
        using (XmlTextReader reader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
        {
            // DTDs are refused, so a decrypted document that contains one makes the reader throw.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            reader.ReadStartElement(StringLookup.ywn(7372));
            while (reader.IsStartElement())
            {
                values[reader.Name] = reader.ReadElementString();
            }

            reader.ReadEndElement();
        }

        return values;
    }

    /// <summary>
    /// UTF-8 encodes the text and encrypts it in one TransformFinalBlock call with a new encryptor,
    /// so the result depends on the algorithm's Key and IV at call time.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        return algorithm.CreateEncryptor().TransformFinalBlock(data, ConstantPool.ywt(0), data.Length);
    }

    /// <summary>
    /// Needs the same Key and IV that EncryptString used; the decrypted bytes are read as UTF-8.
    /// </summary>
    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        byte[] decrypted = algorithm.CreateDecryptor().TransformFinalBlock(data, ConstantPool.ywt(0), data.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    /// <summary>
    /// Looks for one of two manifest resources named from the assembly name plus a suffix, trying
    /// them in order. It deserializes the resource as an object array and takes a Hashtable from a
    /// fixed slot. It returns the value of the first string key that, once trimmed, starts with
    /// type.FullName. Returns null if no resource, no table, no matching key, or a non-string value
    /// is found.
    /// </summary>
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string FindEmbeddedResourceValue(Assembly assembly, Type type)
    {
        string value = null;
        string assemblyName = assembly.GetName().Name;
        string resourceName = assemblyName + StringLookup.ywn(7363);
        Stream stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            resourceName = assemblyName + StringLookup.ywn(7217);
            stream = assembly.GetManifestResourceStream(resourceName);
        }

        if (stream == null)
        {
            return value;
        }

        IFormatter formatter = new BinaryFormatter();
        object[] contents = formatter.Deserialize(stream) as object[];
        if (contents != null)
        {
            Hashtable entries = contents[ConstantPool.ywt(2)] as Hashtable;
            if (entries != null)
            {
                // Hashtable enumeration order is not defined, so when several keys start with the
                // same type name, which value is returned is not fixed.
                foreach (DictionaryEntry entry in entries)
                {
                    string key = entry.Key as string;
                    if (key != null)
                    {
                        key = key.Trim();
                        if (key.IndexOf(type.FullName) == 0)
                        {
                            value = entry.Value as string;
                            break;
                        }
                    }
                }
            }
        }

        stream.Close();
        return value;
    }

    /// <summary>
    /// Deletes the file if it exists; a missing file is not an error. Failures are rethrown when
    /// LogErrors is false, otherwise formatted with the exception message and path and passed to
    /// WriteTrace.
    /// </summary>
    internal static void DeleteFileSafely(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            if (!LogErrors)
            {
                throw;
            }

            string message = string.Format(FileErrorMessages.CouldNotDeleteFile, ex.Message, path);
            WriteTrace(FileErrorMessages.TraceCategory, message);
        }
    }

    internal static void WriteTrace(string category, string message)
    {
        // Trace output is written only when the process is not running in user-interactive mode.
        if (!Environment.UserInteractive)
        {
            // Trace.WriteLine is compiled only when the TRACE symbol is defined, which the define
            // at the top of this file ensures.
            Trace.WriteLine(category + StringLookup.ywn(7215) + message);
        }
    }

    /// <summary>
    /// Prefers the directory the design-time type resolver reports for the type's assembly. If
    /// there is no context, no resolver, or no path, it falls back to the assembly's own location,
    /// or to the app domain base directory when type is null. Path.GetDirectoryName(null) returns
    /// null, so a null resolver path also reaches the fallback.
    /// </summary>
    internal static string GetAssemblyDirectory(LicenseContext context, Type type)
    {
        string directory = null;
        if (context != null && type != null)
        {
            ITypeResolutionService resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (resolver != null)
            {
                directory = resolver.GetPathOfAssembly(type.Assembly.GetName());
                directory = Path.GetDirectoryName(directory);
            }
        }

        if (directory == null)
        {
            if (type == null)
            {
                directory = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                directory = Path.GetDirectoryName(type.Assembly.Location);
            }
        }

        return directory;
    }

    /// <summary>
    /// Returns its argument unchanged; FromDashedHex passes the array size through it.
    /// </summary>
    internal static int PassThrough(int value)
    {
        return value;
    }

    /// <summary>
    /// Byte-by-byte equality that returns at the first difference. Two nulls or the same reference
    /// give true, exactly one null gives false, and arrays of different length give false without
    /// comparing contents.
    /// </summary>
    internal static bool BytesEqual(byte[] first, byte[] second)
    {
        if (first == second)
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        if (first.Length != second.Length)
        {
            return false;
        }

        for (int i = ConstantPool.ywt(0); i < first.Length; i += ConstantPool.ywt(2))
        {
            if (first[i] != second[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses the same shift-add-xor step as ComputeStringHash, but over bytes, then reduces the
    /// result into a ushort. Because + binds tighter than ^, each step is ((hash &lt;&lt; shift) +
    /// hash) ^ current, and overflow wraps silently in the default unchecked context.
    /// </summary>
    internal static ushort ComputeChecksum(byte[] data)
    {
        int hash = ConstantPool.ywt(35);
        for (int i = ConstantPool.ywt(0); i < data.Length; i += ConstantPool.ywt(2))
        {
            int current = data[i];
            hash = (hash << ConstantPool.ywt(30)) + hash ^ current;
        }

        // A negative hash leaves a negative remainder, which wraps when cast to ushort (for
        // example, -3 becomes 65533).
        hash %= ConstantPool.ywt(10);
        return (ushort)hash;
    }

    /// <summary>
    /// Hashes the string's UTF-16 code units with the same step as ComputeChecksum and applies no
    /// reduction; HashToBucketString does the folding.
    /// </summary>
    private static int ComputeStringHash(string value)
    {
        int hash = ConstantPool.ywt(35);
        for (int i = ConstantPool.ywt(0); i < value.Length; i += ConstantPool.ywt(2))
        {
            int current = value[i];
            hash = (hash << ConstantPool.ywt(30)) + hash ^ current;
        }

        return hash;
    }
}
