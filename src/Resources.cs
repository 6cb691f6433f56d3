/// <summary>
/// String resources of the WebCat key token. The HMAC key is a placeholder: the product's value is a secret.
/// </summary>
internal static class Resources
{
    internal const string WebCatHmacKey = "PLACEHOLDER_WEBCAT_HMAC_KEY";
    internal const string EncryptionConfigCollection = "EncryptionConfig";
    internal const string TokenSeparator = ".";
}
