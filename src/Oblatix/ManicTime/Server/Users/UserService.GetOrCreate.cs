/*
 * Looks up a user by type and key and creates one when it is absent, and also locks existing users
 * with an encrypted secret. GetOrCreateUserAsync holds a keyed lock across the whole lookup,
 * create and save sequence, so two calls for the same type and key cannot both insert.
 * GetOrCreateUsersAsync runs that method for each source in order. A new user is saved archived
 * when the count of non-archived users has already reached the licensed seat count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
        // The lock key is the formatted type and key, so requests for different users run in
        // parallel while repeat requests for one user wait here until this method returns.
        using var @lock = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        var currentUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one stored user matches.
        var u = currentUsers.SingleOrDefault();
        if (u == null)
        {
            // User not found on database. Don't try to create if user is not found via AD.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();

            using (Profiler.Task("CreateUser"))
            {
                // The details lookup gets ten seconds; a null result leaves the name empty and the
                // email null.
                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                u = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails?.Name ?? "", userDetails?.Email, archived: false);
                var userLimitOk = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                // Example: with 5 seats and 5 non-archived users, 5 < 5 is false, so the new user
                // is still saved but archived rather than rejected.
                if (!userLimitOk)
                    u = u.Archive();
                u = await _userDatabase.SaveAsync(u, cancellationToken).ConfigureAwait(false);
                
                // false marks a newly created user; the found path below returns true.
                return new GetOrCreateUserResult(u, false);
            }
        }
        else
        {
            // A null incoming username compares as empty, so only a real change triggers a save,
            // and the stored name and key are kept.
            if (u.Username != (userSource.Username ?? ""))
            {
                u = await _userDatabase.SaveAsync(u.Update(userSource.Username ?? "", u.Name, u.UserKey), cancellationToken).ConfigureAwait(false);
            }
        }
        return new GetOrCreateUserResult(u, true);
    }
    
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
        var users = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            // Each call takes and releases its own per-user lock; results keep the input order,
            // and an exception stops the loop.
            var userResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            users.Add(userResult.ServerUser);
        }
        return users.ToArray();
    }
    
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.LockUserAsync");
        // The cast throws for any source that is not a ManicTimeUser.
        var mtUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(mtUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");
        var currentUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(mtUser.UserType, mtUser.UserKey), cancellationToken).ConfigureAwait(false);
        var u = currentUsers.SingleOrDefault();
        // Unknown users yield null instead of being created.
        if (u == null)
            return null;
        // Only the encrypted form of the secret is passed to Lock and saved.
        var lockedUser = u.Lock(TripleDesCipher.Encrypt(mtUser.LockSecret!));
        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
    }
    
    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken ct)
    {
        var licenseKey = _licenseReader.GetLicenseStatus();

        // Archived users are not counted, so archiving a user frees a seat.
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, ct).ConfigureAwait(false);
        // Without a license status the limit defaults to one seat.
        return users.Length < (licenseKey?.Options.Seats ?? 1);
    }
}
