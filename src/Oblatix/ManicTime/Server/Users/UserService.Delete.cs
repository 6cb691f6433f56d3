/*
 * Marks a user deleted and removes that user from custom work-time settings and timelines.
 * DeleteAsync loads the user by id and stops early when the user is absent or already deleted.
 * Otherwise it saves the deleted form and passes the saved record on for reference removal. Each
 * private helper works from a user id alone: one edits work-time settings through an updater whose
 * changes take effect only on commit, the other deletes each timeline keyed to the user.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + ".Delete");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if the id filter ever matches more than one user.
        var user = users.SingleOrDefault();

        // Makes a repeated delete a no-op, so references are not removed again.
        if (user == null || user.Deleted)
        {
            return;
        }

        var deletedUser = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

        await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
    {
        var globalAppSettings = _globalAppSettings.GetSnapshot();
        // The tenant-scoped updater is used only when OpenID Connect and multitenancy are both on.
        var useTenantScope = globalAppSettings.AuthenticationType() == AuthenticationTypes.OpenIdConnect.ToString()
            && globalAppSettings.MultitenancyEnabled();

        using var updater = useTenantScope
            ? await _globalAppSettings.GetUpdaterAsync()
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

        var userWtSettings = updater.GetWorkTimeCustomWorkTime();
        // ToArray keeps the matched entries fixed; a lazy query would find none after their Users
        // are rewritten below.
        var userWorkTimes = userWtSettings.Where(x => x.Users.Contains(userId)).ToArray();

        if (userWorkTimes.Any())
        {
            foreach (var userWorkTime in userWorkTimes)
            {
                userWorkTime.Users = userWorkTime.Users.Where(x => x != userId).ToArray();
            }

            // For example, removing user 5 turns [5] into [] and drops that entry, while [5, 7]
            // becomes [7] and stays.
            userWtSettings.RemoveRange(userWorkTimes.Where(x => x.Users.Length == 0));
            updater.SetWorkTimeCustomWorkTime(userWtSettings);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var userTimelines = timelines.Where(x => x.UserKey == userId);
        foreach (var timeline in userTimelines)
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", environment: default,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
