/*
 * Finds username/password users whose usernames collide regardless of case and renames every user
 * in each group except one, appending an "_old" suffix. The kept user is the one whose Windows
 * handle matches the account found for that name when Windows authentication is configured;
 * otherwise it is the first user in the group.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // "Ann" and "ann" fall into one group; groups with a single user are dropped.
        var duplicates = users.Where(x => x.UserType == ManicTimeUserTypes.UsernamePasswordUser).GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray()).Where(x => x.Value.Length > 1);
        foreach (var (username, usernameDuplicates) in duplicates) {

            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(username) : null;
            // With no Windows match, or no Windows authentication, the first user in the group is
            // kept.
            var activeUser = windowsUser != null ? usernameDuplicates.SingleOrDefault(x => x.WindowsHandle == windowsUser.Handle) ?? usernameDuplicates[0] : usernameDuplicates[0];

            var duplicateNumber = 0;
            foreach (var serverUser in usernameDuplicates.Where(x => x != activeUser)) {
                // the new username is like name_old, name_old1, name_old2 and so on
                var newUsername = $"{serverUser.Username}_old{(duplicateNumber == 0 ? "" : duplicateNumber.ToString())}";
                await _userDatabase.SaveAsync(serverUser.Update(newUsername, serverUser.DisplayName, serverUser.UserKey),
                    cancellationToken).ConfigureAwait(false);

                // For three renamed users named "Ann", this produces Ann_old, Ann_old1, Ann_old2,
                // each keeping that user's own casing.
                duplicateNumber = duplicateNumber + 1;
                ApplicationLog.WriteInfo($"User with id {serverUser.UserId} renamed from {serverUser.Username} to {newUsername}.");
            }
        }
    }
}
