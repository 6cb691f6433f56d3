/*
 * Reads timelines from the Timelines table and deletes a timeline together with its activities,
 * logging each deletion. A single timeline is found by reading them all and picking the one with
 * the given key.
 */
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineType(string Name);

public record TimelineSchema(TimelineType Type);

public record Timeline(string TimelineKey, int OwnerId, TimelineSchema Schema, string? DeviceName)
{
    /// <summary>The owner's user id.</summary>
    public int UserKey => OwnerId;

    /// <summary>
    /// Falls back to the given name when the device name is null.
    /// </summary>
    public string? GetDeviceDisplayName(string? unknownDeviceName) => DeviceName ?? unknownDeviceName;
}

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
    Task DeleteTimelineAsync(string timelineKey, string reason, string? environment, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines kept in the SQLite store, each with its activities.
/// </summary>
public class TimelineService : ITimelineService
{
    /// <summary>
    /// Throws if more than one timeline has the key, and gives null when none does.
    /// </summary>
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.TimelineKey == timelineKey);

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) =>
        (await Database.QueryAsync("SELECT TimelineKey, UserId, SchemaName, DeviceName FROM Timelines ORDER BY TimelineKey", [],
            reader => new Timeline(reader.GetString(0), reader.GetInt32(1), new TimelineSchema(new TimelineType(reader.GetString(2))), reader.IsDBNull(3) ? null : reader.GetString(3)),
            cancellationToken).ConfigureAwait(false)).ToArray();

    public async Task DeleteTimelineAsync(string timelineKey, string reason, string? environment, CancellationToken cancellationToken)
    {
        // Activities are deleted first, then the timeline row, in one batch.
        await Database.ExecuteAsync("DELETE FROM Activities WHERE TimelineKey = $key; DELETE FROM Timelines WHERE TimelineKey = $key", [new("$key", timelineKey)], cancellationToken).ConfigureAwait(false);
        // Example: reason "expired" with no environment logs "Timeline k deleted (expired)."; with
        // environment "e" the line ends "(expired, e)."
        Logging.ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}{(environment == null ? "" : ", " + environment)}).");
    }
}
