using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>The source's tags are added; the target's tags that overlap them in local time are removed, the others kept.</summary>
    ReplaceOnlyOverlappingLocalTime,
}

/// <summary>
/// Copies the tag activities of one timeline into another.
/// </summary>
public class TagImportService
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        if (tagMode != TagMode.ReplaceOnlyOverlappingLocalTime)
        {
            throw new ArgumentOutOfRangeException(nameof(tagMode), tagMode, null);
        }

        using var _ = await Database.ExclusivelyLockDatabaseAsync().ConfigureAwait(false);
        await Database.ExecuteAsync(
            """
            DELETE FROM Activities WHERE TimelineKey = $target AND EXISTS (SELECT 1 FROM Activities s
                WHERE s.TimelineKey = $source AND s.StartLocalTime < Activities.EndLocalTime AND Activities.StartLocalTime < s.EndLocalTime);
            INSERT INTO Activities (TimelineKey, StartLocalTime, EndLocalTime, Text)
                SELECT $target, StartLocalTime, EndLocalTime, Text FROM Activities WHERE TimelineKey = $source;
            """,
            [new("$target", target.TimelineKey), new("$source", source.TimelineKey)], cancellationToken).ConfigureAwait(false);
    }
}
