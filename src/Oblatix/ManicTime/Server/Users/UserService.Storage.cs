/*
 * Storage helpers of UserService. Users are read through ServerUser.Cache and saved through the
 * user database. Raw update statements run on every server database, and afterwards the whole user
 * cache is cleared so no stale copy remains.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The helpers that UserService's pieces call on themselves.
/// </summary>
public partial class UserService
{
    private bool? IsUserCountBelowLicenseLimitCache { get; set; }

    private AsyncReaderWriterLock IsUserCountBelowLicenseLimitCacheLock { get; } = new();

    /// <summary>
    /// A nonzero Id is looked up in the cache first and then by id. Id 0 searches by user type and
    /// key, and an empty key falls back to the lowercased username.
    /// </summary>
    private async Task<ServerUser?> GetUserAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user.Id != 0 && ServerUser.Cache.TryGetValue(user.Id, out var cached))
        {
            return cached;
        }

        var query = user.Id != 0
            ? UserDatabaseQuery.All.WithUserId(user.Id)
            : UserDatabaseQuery.All.WithUserTypeAndKey(user.UserType, string.IsNullOrEmpty(user.UserKey) ? user.Username.ToLowerInvariant() : user.UserKey);
        // SingleOrDefault throws if the query matches more than one row.
        var found = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        // A found user is put into the cache under its id before it is returned.
        return found == null ? null : ServerUser.Cache[found.Id] = found;
    }

    /// <summary>
    /// Overload that forwards to GetAsync for a user source.
    /// </summary>
    private Task<ServerUser?> GetUserAsync(IUserSource userSource, CancellationToken cancellationToken) => GetAsync(userSource, cancellationToken);

    /// <summary>Gives an existing user the new password (and the e-mail address of the source); null when there is no such user.</summary>
    private async Task<ServerUser?> AddOrUpdateUserAsync(ManicTimeUser manicTimeUser, string newPassword, CancellationToken cancellationToken)
    {
        var user = await GetAsync(manicTimeUser, cancellationToken).ConfigureAwait(false);
        if (user == null)
        {
            return null;
        }

        // The new password is stored hashed. When the source has no e-mail address, the stored
        // address is kept.
        return await _userDatabase.SaveAsync(user with { Password = _passwordHasher.HashPassword(newPassword), Email = manicTimeUser.Email == null ? user.Email : new(manicTimeUser.Email) }, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteUserTokensAsync(int userId, CancellationToken cancellationToken)
    {
        // Clears Token and CookieSecret in every server database.
        await UpdateDatabasesAsync(_ => $"UPDATE [{Constants.DbSchemaName}].[Users] SET Token=NULL, CookieSecret=NULL WHERE Id=@userId",
            p => p.Add("@userId", System.Data.SqlDbType.Int, userId), cancellationToken: cancellationToken).ConfigureAwait(false);
        // The whole cache is cleared, not only this user, so later reads go to the database.
        ServerUser.Cache.Clear();
    }

    /// <summary>Clears the user's last mail error before a new mail is sent.</summary>
    private async Task UpdateUserFromSmtpAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await UpdateDatabasesAsync(_ => $"UPDATE [{Constants.DbSchemaName}].[Users] SET MailError=NULL WHERE Id=@userId",
            p => p.Add("@userId", System.Data.SqlDbType.Int, user.Id), cancellationToken: cancellationToken).ConfigureAwait(false);
        ServerUser.Cache.Clear();
    }

    private Task UpdateUserSecretsAsync(ServerUser user, CancellationToken cancellationToken) => _userDatabase.UpdateAsync(user, cancellationToken);

    /// <summary>
    /// The method is not async, so the exception is thrown when it is called, not when the task is
    /// awaited.
    /// </summary>
    private static Task ProcessResultAsync(bool mailSent) =>
        mailSent ? Task.CompletedTask : throw new InvalidOperationException("Password reset e-mail cannot be sent at this moment.");

    private async Task<ServerUser> UpdateUserAsync(ServerUser user, Action<ServerUser> update, bool save, CancellationToken cancellationToken)
    {
        // The update runs on a copy made with "with", so the instance passed in, which may be the
        // cached one, is not changed. When save is false, the copy is returned unsaved.
        var updated = user with { };
        update(updated);
        return save ? await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false) : updated;
    }

    /// <summary>
    /// Wraps a single statement in a one-item sequence for the overload below.
    /// </summary>
    private Task UpdateDatabasesAsync(Func<DataContext, string> getSql, Action<DatabaseParameters>? setParameters = null,
        int? maximumSecondsPerDatabase = null, CancellationToken cancellationToken = default) =>
        UpdateDatabasesAsync(db => [getSql(db)], setParameters, maximumSecondsPerDatabase, cancellationToken);

    /// <summary>Runs the statements, with the parameters, on every server database.</summary>
    private async Task UpdateDatabasesAsync(Func<DataContext, IEnumerable<string>> getSql, Action<DatabaseParameters>? setParameters = null,
        int? maximumSecondsPerDatabase = null, CancellationToken cancellationToken = default)
    {
        // Parameters are built once and shared by every statement on every database.
        var parameters = new DatabaseParameters();
        setParameters?.Invoke(parameters);
        foreach (var server in Database.GetServerDatabases())
        {
            foreach (var db in await server.GetDataContextAsync().ConfigureAwait(false))
            {
                // Each data context gets its own timeout, linked to the caller's token. The
                // caller's token and the timeout both cancel the statements.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The default is Application.Current.SqlCommandExecuteMaximumSeconds, 30. The
                // limit covers all statements for one context together, not each statement.
                timeout.CancelAfter(TimeSpan.FromSeconds(maximumSecondsPerDatabase ?? Settings.Application.Current.SqlCommandExecuteMaximumSeconds));
                foreach (var sql in getSql(db))
                {
                    await Database.ExecuteAsync(sql, parameters, timeout.Token).ConfigureAwait(false);
                }
            }
        }
    }
}
