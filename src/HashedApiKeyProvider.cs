using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Chooses the key source: none when status is missing or active, an MD5 of the license secret for
/// non-default providers, otherwise the document version token.
/// </summary>
internal class HashedApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseStatusLoader _licenseStatusLoader;
    private readonly DocumentVersionTokenProvider _documentVersionTokenProvider;
    private readonly HashAlgorithm _md5 = MD5.Create();

    public HashedApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseStatusLoader = serviceProvider.GetRequiredService<LicenseStatusLoader>();
        _documentVersionTokenProvider = serviceProvider.GetRequiredService<DocumentVersionTokenProvider>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var configuration = _licenseStatusLoader.GetLicenseStatus();
        if (configuration == null || configuration.Options.IsActive)
        {
            return null;
        }

        if (configuration.Provider.Kind != default)
        {
            var valueBytes = Encoding.UTF8.GetBytes(configuration.Provider.LicenseSecret);
            // Base64 of a 16-byte MD5 hash is always 24 characters.
            return Convert.ToBase64String(_md5.ComputeHash(valueBytes));
        }

        return await _documentVersionTokenProvider.GetVersionTokenAsync();
    }
}
