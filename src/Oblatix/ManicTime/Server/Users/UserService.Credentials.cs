using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Service for getting, changing and removing user credentials.
/// </summary>
public partial class UserService : IUserService
{
    /// <summary>
    /// Loads a full <see cref="ServerUser"/> from trusted identity information, if one exists.
    /// </summary>
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetAsync");
        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var serverUsers = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        return serverUsers.SingleOrDefault();
    }

    /// <summary>
    /// Applies a password reset to the matching unlocked user and saves it, if such a user exists.
    /// </summary>
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ForgetPasswordAsync");

        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
            || manicTimeUser.PasswordResetDate == null)
            throw new ArgumentException("ForgetPassword arguments are missing.");

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
        var serverUsers = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        var serverUser = serverUsers.SingleOrDefault();

        if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
            return null; // No user, or the user is locked.

        var clientResetSecret = TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret);
        var forgotten = serverUser.ForgetPassword(clientResetSecret, manicTimeUser.PasswordResetDate.Value);

        return await _userDatabase.SaveAsync(forgotten, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds effective application-operation permissions for the current users.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> BuildUsersAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        var authenticationType = GlobalAppSettingsExtensions.AuthenticationType(_globalAppSettings.GetSnapshot());
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.FinalizeOperations);
    }
}
