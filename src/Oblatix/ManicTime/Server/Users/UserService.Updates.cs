/*
 * Updates single user records with one pattern: query the user database for the user, require at
 * most one match, get a changed user object from it, and save that object. A missing user throws
 * in the mail-error path but returns null in the other two methods. Unlock also returns null when
 * the lock secret does not match.
 */
using Oblatix.ManicTime.Shared.Users;

using ServerUser = Oblatix.ManicTime.Shared.Users.ServerUser;

namespace Oblatix.ManicTime.Server.Users;

using Oblatix.ManicTime.Shared.Profiling;

public partial class UserService : IUserService
{
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.SetMailErrorAsync", null);

        // Load, update and save
        var queryResponse = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one user matches, so a duplicate raises an exception
        // instead of one being picked.
        var item          = queryResponse.SingleOrDefault();
        if (item == null)
            throw new ArgumentException($"User with id {userId} could not be found.");

        if (item.UserType != "ManicTime")
            throw new InvalidOperationException("Invalid user type");

        // A mail error is recorded only for users with a stored lock secret. A null or empty
        // secret is rejected.
        if (string.IsNullOrEmpty(item.LockSecret))
            throw new InvalidOperationException("Invalid user active status.");

        var updatedUser = item.SetMailError(mailError);

        // Update in database
        await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        {
            using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync", null);
            // Load, update and save
            var queryResponse = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
            var item          = queryResponse.SingleOrDefault();
            if (item == null)
                return null;

            item = item.SetPrimaryTeamId(primaryTeamId);

            // The caller gets the user returned by SaveAsync, not the locally updated copy.
            return await _userDatabase.SaveAsync(item, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.UnlockUserAsync", null);

        // This is a direct cast, so any IUserSource that is not a ManicTimeUser throws
        // InvalidCastException here.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password)   ||
            string.IsNullOrEmpty(manicTimeUser.Token)      ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var queryResponse = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                                               .ConfigureAwait(false);
        var result = queryResponse.SingleOrDefault();
        // The stored lock secret is encrypted, so it is decrypted and compared with the plain
        // value the caller supplied. A mismatch returns null, not an exception.
        if (result == null || result.LockSecret == null || TripleDesCipher.Decrypt(result.LockSecret) != manicTimeUser.LockSecret)
            return null;

        // The password is stored only as a hash, and the token and cookie secret are stored
        // encrypted.
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token        = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var updatedUser  = result.Unlock(passwordHash, token, cookieSecret);

        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }
}
