/// <summary>
/// SMTP connection security; CryptoHelpers also reads its value 1 as "base32" text encoding.
/// </summary>
internal enum ConnectionSecurity
{
    None = 0,
    SslOnConnect = 1,
    StartTls = 2,
}
