/*
 * Lists the id and last-update time of each document in one collection of the Documents table, as
 * an async stream.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string Collection, string Id, DateTime UpdatedUtcTime);

public record DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}

/// <summary>
/// Documents kept in the Documents table of the SQLite store.
/// </summary>
public class DocumentDatabase
{
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The whole result is awaited before the first item is yielded, so a caller that stops
        // early does not shorten the query. A time string without an offset is taken as UTC and
        // one with an offset is converted, so every result has Kind Utc.
        var documents = await Database.QueryAsync("SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection", [new("$collection", collection)],
            reader => new DocumentMetadata(collection, reader.GetString(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)),
            cancellationToken).ConfigureAwait(false);
        foreach (var document in documents)
        {
            yield return document;
        }
    }
}
