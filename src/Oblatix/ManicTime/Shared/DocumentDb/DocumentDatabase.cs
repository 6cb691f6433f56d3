using System.Globalization;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public record DocumentMetadata(string Collection, string Id, DateTime UpdatedUtcTime);

public record DocumentQuery(string? Id)
{
    public static DocumentQuery All { get; } = new((string?)null);
}

/// <summary>
/// Documents kept in the Documents table of the SQLite store.
/// </summary>
public class DocumentDatabase
{
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection AND ($id IS NULL OR Id = $id)";
        command.Parameters.AddWithValue("$collection", collection);
        command.Parameters.AddWithValue("$id", (object?)query.Id ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var updated = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            yield return new DocumentMetadata(collection, reader.GetString(0), updated);
        }
    }
}
