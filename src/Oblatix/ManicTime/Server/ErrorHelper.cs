/*
 * Builds the error message for a failed timeline operation, adding the owner's display name,
 * device name and schema type to the timeline key when the lookup succeeds.
 * GetTimelineDescriptionAsync logs and swallows its own failures, so a message with only the key
 * is still produced.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class ErrorHelper
{
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;

    public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
    {
        _timelineService = timelineService;
        _userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
    {
        var info = await GetTimelineDescriptionAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        // A null description, from a missing timeline or a failed lookup, falls back to the bare
        // key; interpolating ex uses its ToString, which includes the stack trace.
        return info == null
            ? $"Error on timeline {timelineKey}. {ex}"
            : $"Error on timeline {info.Item1}, {info.Item2}, {info.Item3}, {info.Item4}. {ex}";
    }
    private async Task<Tuple<string, string, string, string>> GetTimelineDescriptionAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timeline == null)
            {
                return null;
            }

            // SingleOrDefault gives null when no user matches but throws when several do, and the
            // catch below turns that into a null result.
            var user = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();
            return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(null), timeline.Schema.Type.Name);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }
    }
}
