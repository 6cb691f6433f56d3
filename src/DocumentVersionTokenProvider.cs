using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Builds a signed token from the earliest update day in the encryption config collection and
/// caches it for the life of this instance.
/// </summary>
internal class DocumentVersionTokenProvider
{
    private readonly DocumentDatabase _encryptionConfigDb;
    private string? _key;
    private bool _isKeyCached;
    private string _hmacKey;

    public DocumentVersionTokenProvider(DocumentDatabase encryptionConfigDb)
    {
        _encryptionConfigDb = encryptionConfigDb;
        Refresh();
    }

    private void Refresh()
    {
        _hmacKey = Resources.WebCatHmacKey;
    }

    public async Task<string?> GetVersionTokenAsync()
    {
        // The result, null included, is computed once; later changes to the collection are never
        // picked up.
        if (_isKeyCached)
        {
            return _key;
        }

        var lastUpdated = (await _encryptionConfigDb.GetMetadataAsync(Resources.EncryptionConfigCollection, DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false))
            .MinBy(a => a.UpdatedUtcTime)
            ?.UpdatedUtcTime;

        if (lastUpdated is not { } lastUpdatedDateTime)
        {
            _key = null;
        }
        else
        {
            // Only the date is kept, so any time on the same day gives the same token.
            var lastUpdatedDateOnly = DateOnly.FromDateTime(lastUpdatedDateTime).DayNumber;
            var lastUpdatedBytes = BitConverter.GetBytes(lastUpdatedDateOnly);
            _key = Sign(lastUpdatedBytes);
        }

        _isKeyCached = true;
        
        return _key;
    }
    
    private string Sign(byte[] bytes)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_hmacKey));
        var hash = hmac.ComputeHash(bytes);
        // The token is base64(payload) + separator + base64(HMAC), so a receiver holding the key
        // can re-sign the payload and compare.
        return Convert.ToBase64String(bytes) + Resources.TokenSeparator + Convert.ToBase64String(hash);
    }
}
