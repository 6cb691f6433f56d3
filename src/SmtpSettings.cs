/*
 * Holds SMTP connection settings and round-trips them through XML, together with an RSA provider
 * and an encrypted password and IV. Changing the user name or port discards the stored encrypted
 * password and IV, and their getters rebuild them lazily through LazyLoader. ReadSettings assigns
 * fields directly and so skips the property setters, while WriteSettings reads through the
 * properties and so can trigger that lazy rebuild. LoadFromString and ToXmlString wrap these two
 * methods for string input and output.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal partial class SmtpSettings
{
    private string host;

    private string userName;

    private int port;

    private bool useSsl;

    private ConnectionSecurity security;

    private bool authenticate;

    /// <summary>
    /// Created in the constructor and replaced whenever UserName changes to a different value, so
    /// any key loaded before such a change is lost.
    /// </summary>
    private RSACryptoServiceProvider rsaProvider;

    private byte[] encryptedPassword;

    private byte[] encryptionIv;

    public string Host
    {
        get
        {
            return host;
        }

        set
        {
            host = value;
        }
    }

    public string UserName
    {
        get
        {
            return userName;
        }

        // Only a real change resets state: it creates a fresh RSA provider and clears the
        // encrypted password and IV, which forces the EncryptedPassword and EncryptionIv getters
        // to rebuild them on next access. Assigning the same name keeps everything.
        set
        {
            if (value != userName)
            {
                userName = value;
                rsaProvider = CryptoHelpers.CreateRsaProvider();
                encryptedPassword = null;
                encryptionIv = null;
            }
        }
    }

    public int Port
    {
        get
        {
            return port;
        }

        // The range check runs before the equality test, so an out-of-range value throws even if
        // it matches the current port. An in-range change clears the encrypted password and IV but
        // keeps the RSA provider.
        set
        {
            if (value < ConstantPool.ywt(7) || value > ConstantPool.ywt(8))
            {
                throw new ArgumentOutOfRangeException(StringLookup.ywn(5513), StringLookup.ywn(5509));
            }

            if (value != port)
            {
                encryptedPassword = null;
                encryptionIv = null;
                port = value;
            }
        }
    }

    public ConnectionSecurity Security
    {
        get
        {
            return security;
        }

        set
        {
            security = value;
        }
    }

    public bool UseSsl
    {
        get
        {
            return useSsl;
        }

        set
        {
            useSsl = value;
        }
    }

    public bool Authenticate
    {
        get
        {
            return authenticate;
        }

        set
        {
            authenticate = value;
        }
    }

    /// <summary>
    /// Read-only and derived from Authenticate alone: one pool value when authentication is off,
    /// another when it is on.
    /// </summary>
    public int EncryptionCode
    {
        get
        {
            if (!authenticate)
            {
                return ConstantPool.ywt(9);
            }

            return ConstantPool.ywt(10);
        }
    }

    internal RSACryptoServiceProvider RsaProvider
    {
        get
        {
            return rsaProvider;
        }
    }

    /// <summary>
    /// When the field is null, LazyLoader.InitializeEmptyPassword is called with this instance, and
    /// whatever the field holds afterwards is returned.
    /// </summary>
    internal byte[] EncryptedPassword
    {
        get
        {
            if (encryptedPassword == null)
            {
                LazyLoader.InitializeEmptyPassword(this);
            }

            return encryptedPassword;
        }

        set
        {
            encryptedPassword = value;
        }
    }

    internal byte[] EncryptionIv
    {
        get
        {
            if (encryptionIv == null)
            {
                LazyLoader.InitializeEmptyPassword(this);
            }

            return encryptionIv;
        }

        set
        {
            encryptionIv = value;
        }
    }

    /// <summary>
    /// Parses the string as an element fragment. Prohibiting DTDs and clearing the resolver stop
    /// DTD processing and the resolving of external resources while reading.
    /// </summary>
    public virtual void LoadFromString(string xml)
    {
        XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        reader.DtdProcessing = DtdProcessing.Prohibit;
        reader.XmlResolver = null;
        ReadSettings(reader);
        reader.Close();
    }

    public virtual string ToXmlString(bool includePrivate)
    {
        // The XmlTextWriter is closed before the text is read so that any buffered output reaches
        // the StringWriter.
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter writer = new XmlTextWriter(stringWriter);
        WriteSettings(writer, includePrivate);
        writer.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    /// <summary>
    /// Expects one wrapper element and accepts its children in any order. A child that is absent
    /// leaves its field unchanged, and an unrecognised child throws InvalidOperationException
    /// naming it. Port is parsed with the invariant culture and is not range-checked here.
    /// </summary>
    public virtual void ReadSettings(XmlReader reader)
    {
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string name = reader.Name;
            if (name == StringLookup.ywn(5598))
            {
                host = reader.ReadElementString();
            }
            else if (name == StringLookup.ywn(5426))
            {
                userName = reader.ReadElementString();
            }
            else if (name == StringLookup.ywn(5578))
            {
                CryptoHelpers.ReadRsaKeyXml(rsaProvider, reader, StringLookup.ywn(5578));
            }
            else if (name == StringLookup.ywn(5410))
            {
                encryptedPassword = CryptoHelpers.ReadBase64NamedElement(reader, StringLookup.ywn(5410));
            }
            else if (name == StringLookup.ywn(5394))
            {
                encryptionIv = CryptoHelpers.ReadBase64NamedElement(reader, StringLookup.ywn(5394));
            }
            else if (name == StringLookup.ywn(5574))
            {
                port = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (name == StringLookup.ywn(5379))
            {
                useSsl = bool.Parse(reader.ReadElementString());
            }
            else if (name == StringLookup.ywn(5495))
            {
                security = (ConnectionSecurity)Enum.Parse(typeof(ConnectionSecurity), reader.ReadElementString());
            }
            else if (name == StringLookup.ywn(5476))
            {
                authenticate = bool.Parse(reader.ReadElementString());
            }
            else
            {
                string format = StringLookup.ywn(5458);
                throw new InvalidOperationException(string.Format(format, reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    /// <summary>
    /// UseSsl is written only when true, Security only when not None, and Authenticate only when
    /// false. Each is omitted when it matches the value ReadSettings would leave on a freshly
    /// constructed instance. The user name is written only when includePrivate is set.
    /// </summary>
    public virtual void WriteSettings(XmlWriter writer, bool includePrivate)
    {
        writer.WriteStartElement(StringLookup.ywn(5263));
        writer.WriteElementString(StringLookup.ywn(5344), Host);
        if (includePrivate)
        {
            writer.WriteElementString(StringLookup.ywn(5332), UserName);
        }

        CryptoHelpers.WriteRsaKeyXml(RsaProvider, writer, StringLookup.ywn(5179), includePrivate);
        // Reading through the properties, not the fields, can trigger lazy initialization of the
        // password and IV during the write.
        writer.WriteElementString(StringLookup.ywn(5235), Convert.ToBase64String(EncryptedPassword));
        writer.WriteElementString(StringLookup.ywn(5137), Convert.ToBase64String(EncryptionIv));
        writer.WriteElementString(StringLookup.ywn(5122), Port.ToString(CultureInfo.InvariantCulture));
        if (UseSsl)
        {
            writer.WriteElementString(StringLookup.ywn(5204), UseSsl.ToString(CultureInfo.InvariantCulture));
        }

        if (Security != ConnectionSecurity.None)
        {
            writer.WriteElementString(StringLookup.ywn(5053), Security.ToString());
        }

        if (!Authenticate)
        {
            writer.WriteElementString(StringLookup.ywn(5034), Authenticate.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteEndElement();
    }

    public SmtpSettings()
    {
        // The default port uses the same pool value as the Port setter's lower bound.
        port = ConstantPool.ywt(7);
        authenticate = ConstantPool.ywt(2) != 0;
        rsaProvider = CryptoHelpers.CreateRsaProvider();
    }
}
