using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// Finds a user's server tag timeline: the user's timeline of the server tags schema.
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ManicTime/ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(t => t.OwnerId == ownerId && t.Schema.Type.Name == SchemaName);
}
