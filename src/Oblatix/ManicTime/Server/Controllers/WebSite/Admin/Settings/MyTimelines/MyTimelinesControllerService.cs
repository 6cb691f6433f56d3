/*
 * Merges a user's timeline into that same user's server tag timeline and then deletes the source,
 * for callers with EditTimelines permission. The source is looked up first, and its owner is used
 * to find the target. Tags are imported into the target while the target holds an update lock.
 * Only after that does the source get locked and deleted, so a failing import leaves the source in
 * place. MyTimelinesModule registers the service with Autofac, and TimelineViewModel describes one
 * timeline row, including whether it can be deleted or merged.
 */
using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly Shared.Timelines.Locking.TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(
        ITimelineService timelineService,
        ServerTagTimelineService serverTagTimelineService,
        TagImportService tagImportService,
        Shared.Timelines.Locking.TimelineLockService timelineLockService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

        // This lookup ignores the caller's token, so it cannot be cancelled.
        var sourceTimeline = await _timelineService
            .GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
            .ConfigureAwait(false);
        // A missing source reports not-found, while a missing or identical target reports a
        // validation error, so the client can tell the two failures apart.
        if (sourceTimeline == null) throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

        var serverTagTimeline = await _serverTagTimelineService
            .GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
            .ConfigureAwait(false);
        if (serverTagTimeline == null) throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        // Merging a timeline into itself would import its own tags and then delete the only copy.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey) throw new OperationValidationException("Cannot merge same timeline!");

        // The target's lock waits at most ten seconds and is released before the source is locked,
        // so the two locks are never held together.
        using (await _timelineLockService
                   .LockTimelineForUpdateAsync(
                       serverTagTimeline.TimelineKey,
                       TimeSpan.FromSeconds(10),
                       cancellationToken)
                   .ConfigureAwait(false))
        {
            await _tagImportService
                .ImportFromTimelineAsync(
                    serverTagTimeline,
                    sourceTimeline,
                    TagMode.ReplaceOnlyOverlappingLocalTime,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Deletion runs only after the import completes; if the import throws, the source timeline
        // is kept.
        using (await _timelineLockService
                   .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
                   .ConfigureAwait(false))
        {
            await _timelineService
                .DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}

public class MyTimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Registered per lifetime scope, so one instance is shared within each scope.
        builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
    }
}

public class TimelineViewModel
{
    public string? Username { get; set; }
    public string? TimelineKey { get; set; }
    public string? SchemaName { get; set; }
    public string? DisplayName { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string? Version { get; set; }

    public string? DeviceDisplayName { get; set; }

    /// <summary>
    /// Per-row flags the page uses to decide whether to offer delete and merge actions.
    /// </summary>
    public bool CanDelete { get; set; }
    public bool CanMerge { get; set; }
}
