/*
 * Handles password resets for server users, along with user deletion, deactivation and
 * edit-permission checks. For Windows users, ResetPasswordAsync sets a random password in Active
 * Directory, writes a reset secret to every database node that holds the user, emails the user and
 * writes the refreshed secrets back. For ManicTime users it checks a submitted reset secret
 * against the stored encrypted one, then saves a new hashed password and secrets.
 * ResetPasswordHardAsync generates a password, writes a reset secret to all nodes and mails a
 * reset link, falling back to a default template that carries the new password. Permission checks
 * read a cached license-limit flag, which the hard reset clears.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Core;
using Oblatix.ManicTime.Server.Context;
using Oblatix.ManicTime.Server.Exceptions;
using Oblatix.ManicTime.Server.JobManagement;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Models;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416 // WINDOWS ONLY

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    #region Public methods

    /// <summary>
    /// Dispatches on authentication type. In the Windows branch, errors raised inside the inner try
    /// are not rethrown; they come back as a ServerUser carrying LastErrorMessage. The ManicTime
    /// branch returns null when the user or the secret does not match. Forms users always get an
    /// exception.
    /// </summary>
    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        switch (manicTimeUser.AuthenticationType)
        {
            // This guarded case must come before the plain Windows case, or a null domain would
            // fall into it. An empty domain passes here and is handled below.
            case AuthenticationTypes.Windows when manicTimeUser.Domain == null:
                throw new Exception("Domain needs to be defined for Windows authentication.");
            case AuthenticationTypes.Windows:
                var username = manicTimeUser.Credentials.Username;
                var password = manicTimeUser.Credentials.Username;
                var ntCredentials = new NetworkCredential(username, password);
                string domain;

                // Null was rejected above, so only an empty string reaches this branch. It falls
                // back to the domain of the account the process runs under.
                if (string.IsNullOrEmpty(manicTimeUser.Domain))
                {
                    domain = Environment.UserDomainName ?? throw new Exception("Domain name cannot be obtained.");
                }
                else
                {
                    domain = manicTimeUser.Domain;
                }

                // The context is disposed when the block ends. The try inside turns every failure
                // in the lookup, update and mailing into an error result.
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                {
                    try
                    {
                        var login = ntCredentials.UserName;

                        // FindByIdentity returns null when no principal matches the login. That
                        // case is turned into ItemNotFoundException just below.
                        var principalUser = UserPrincipal.FindByIdentity(context, login);
                        var newPassword = PasswordResetter.GenerateRandomPassword();

                        if (principalUser == null)
                        {
                            throw new ItemNotFoundException(
                                $"User {ntCredentials.UserName} doesn't exist in Active Directory.");
                        }

                        // The Active Directory password changes before any database write. If a
                        // later step throws, the change stays and the caller receives an error
                        // user.
                        principalUser.SetPassword(newPassword);

                        // The generated pair has two uses: Query is what the databases store, and
                        // Secret is what goes into the email and onto the returned user.
                        var querySecretHash = PasswordResetter.GeneratePasswordResetSecret();
                        var queryHash = querySecretHash.Query;
                        var querySecret = querySecretHash.Secret;

                        var sqlCommands = new List<SqlCommand>();
                        foreach (var server in Database.GetServerDatabases())
                        {
                            // Analysis server instances hold no Users table to update, so they are
                            // skipped before any connection is opened.
                            if (server.IsInstanceOfAnalysisServer)
                            {
                                continue;
                            }

                            try
                            {
                                var dbNodes = await server.GetDataContextAsync();

                                foreach (var dbNode in dbNodes)
                                {
                                    try
                                    {
                                        // The connection is opened only after the node finishes
                                        // upgrading and replicating, and it is disposed at the end
                                        // of each node iteration.
                                        await using DbConnection connection = await dbNode.OpenConnectionAndWaitForUpgradeAndReplicationAsync();
                                        await using DbCommand command = connection.CreateCommand();

                                        command.CommandText =
                                            $"Select PasswordResetSecret From [{Constants.DbSchemaName}].[Users] WHERE Username=@username";
                                        var usernameQueryParameter = command.CreateParameter();
                                        usernameQueryParameter.ParameterName = "@username";
                                        usernameQueryParameter.Value = login;

                                        command.Parameters.Add(usernameQueryParameter);

                                        // ExecuteScalarAsync returns null only when no row
                                        // matches. A row whose secret column is NULL yields
                                        // DBNull.Value, which passes the check, so an update is
                                        // queued for every node that has the user.
                                        var result = await command.ExecuteScalarAsync(cancellationToken);
                                        if (result is not null)
                                        {
                                            // The update is only built here, not executed. All
                                            // queued commands are sent together in batches after
                                            // the loop.
                                            var sqlCommand = await dbNode.CreateCommandAsync(
                                                $"UPDATE [{Constants.DbSchemaName}].[Users] SET PasswordResetSecret=@queryHash, PasswordResetSecretValidUntil=@validUntil WHERE Username=@username");

                                            var usernameParameter = sqlCommand.Parameters.Add("@username",
                                                System.Data.SqlDbType.NVarChar);

                                            var queryHashParameter = sqlCommand.Parameters.Add("@queryHash",
                                                System.Data.SqlDbType.Binary);
                                            var validUntilParameter =
                                                sqlCommand.Parameters.Add("@validUntil",
                                                    System.Data.SqlDbType.DateTime);

                                            usernameParameter.Value = login;
                                            queryHashParameter.Value = queryHash;
                                            // In the databases, the stored secret stays valid for
                                            // seven days from now, in UTC.
                                            validUntilParameter.Value = DateTime.UtcNow.AddDays(7);

                                            sqlCommands.Add(sqlCommand);
                                        }
                                    }
                                    catch (ItemNotFoundException)
                                    {
                                        // A node that raises ItemNotFoundException is skipped, and
                                        // the loop moves on to the remaining nodes.
                                        continue;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                        var sqlTimeout = Settings.Application.Current.SqlCommandExecuteMaximumSeconds;
                        // Takes the transaction of the first queued command. It is null when no
                        // command was queued or the first has none.
                        var transaction = sqlCommands.Select(x => x.Transaction).FirstOrDefault();

                        var batches = SqlCommandBatch.CreateBatches(sqlCommands);

                        foreach (var sqlCommandBatch in batches)
                        {
                            // Each batch runs with the configured maximum command timeout in
                            // seconds.
                            sqlCommandBatch.Send(timeoutSeconds: sqlTimeout, transaction);
                        }

                        // This object serves only as a lookup key for GetUserAsync. It carries the
                        // plain secret and a one-day expiry.
                        var adUser = new ServerUser
                        {
                            Username = login,
                            UserType = "Windows",
                            PasswordResetSecret = querySecret,
                            PasswordResetSecretValidUntil = DateTime.UtcNow.AddDays(1)
                        };

                        // A null result means the account exists in Active Directory but has no
                        // row on the server, which ends the reset with an error result.
                        var user = await GetUserAsync(adUser, cancellationToken);

                        if (user == null)
                        {
                            throw new NotSupportedException(
                                "The user exists in Active Directory but it was not yet added to ManicTime server.");
                        }

                        await UpdateUserFromSmtpAsync(user, cancellationToken);

                        // Existing tokens are deleted before reloading, so sessions from before
                        // the reset stop working.
                        await DeleteUserTokensAsync(user.Id, cancellationToken);

                        user = await GetUserAsync(user, cancellationToken);

                        var mailService = Session.Current.GetResolver<IMailService>();
                        // The mail gets the plain secret under the name queryHash and an empty
                        // personal message. ProcessResultAsync handles the send outcome.
                        await ProcessResultAsync(await mailService.TrySendMailToUserAsync(user, MailTemplateNames.UserForgotPassword, new { user, queryHash = querySecret, personalMessage = "" }, cancellationToken));

                        if (user == null)
                        {
                            throw new NotSupportedException("Please add user to ManicTime server first.");
                        }

                        // Writes the user's current secrets and expiries to every database, and
                        // clears MustBeRecreated and LastErrorMessage.
                        await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken);
                        await UpdateUserSecretsAsync(user, cancellationToken);

                        // Reloads after the writes so the returned user reflects the stored state.
                        user = await GetUserAsync(user, cancellationToken);

                        return user;
                    }
                    catch (Exception exception)
                    {
                        // Any exception message, including the not-found and not-added cases, is
                        // returned on an otherwise empty ServerUser.
                        return new ServerUser { LastErrorMessage = exception.Message };
                    }
                }
            case AuthenticationTypes.ManicTime:
            {
                // The profiler scope covers the whole ManicTime branch and is disposed when the
                // block ends.
                using var _ = Profiler.Task("UserService.ResetPasswordAsync");

                // All four values are required. Any one that is null or empty rejects the request.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password)
                    || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("ResetPassword arguments are missing.");
                }

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault throws if more than one user matches the type and key.
                var serverUser = users.SingleOrDefault();
                if (serverUser == null || serverUser.PasswordResetSecret == null)
                {
                    return null;
                }
                // The stored secret is encrypted, so it is decrypted and compared exactly with the
                // submitted one. A mismatch returns null, just like a missing user.
                if (TripleDesCipher.Decrypt(serverUser.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
                {
                    return null;
                }

                var hashedUserPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
                // The new password is stored hashed, while the token and cookie secret are stored
                // encrypted. The updated copy is what gets saved.
                var updatedUser = serverUser.ResetPassword(hashedUserPassword, TripleDesCipher.Encrypt(manicTimeUser.Token), TripleDesCipher.Encrypt(manicTimeUser.CookieSecret));
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
            case AuthenticationTypes.Form:
                throw new NotSupportedException("Forms authentication does not support password reset.");
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Forces a reset without any secret from the user. The new random password is applied through
    /// AddOrUpdateUserAsync, then a reset mail is sent.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        var newPassword = PasswordResetter.GenerateRandomPassword();

        var possibleUser = await AddOrUpdateUserAsync(manicTimeUser, newPassword, cancellationToken);

        // A null result is accepted only for Forms users that have an email. For example, a
        // Windows user with a null result, or a Forms user without an email, throws here.
        if (possibleUser == null && (manicTimeUser.AuthenticationType != AuthenticationTypes.Form || manicTimeUser.Email == null))
        {
            throw new NotSupportedException("This user does not exist or does not have an email address. Please add the user first.");
        }

        var user = await GetUserAsync(manicTimeUser, cancellationToken);

        if (user == null)
        {
            throw new NotSupportedException("The user exists in Active Directory but it was not yet added to ManicTime server.");
        }

        // Existing tokens are removed before the new secret is issued.
        await DeleteUserTokensAsync(user.Id, cancellationToken);

        var querySecretHash = PasswordResetter.GeneratePasswordResetSecret();
        var queryHash = querySecretHash.Query;
        var querySecret = querySecretHash.Secret;

        var sqlCommands = new List<SqlCommand>();

        // Unlike the lookup in ResetPasswordAsync, this update is keyed by Id and is queued for
        // every node without checking whether the row exists.
        const string sql =
            $"UPDATE [{Constants.DbSchemaName}].[Users] SET PasswordResetSecret=@queryHash, PasswordResetSecretValidUntil=@validUntil WHERE Id=@userId";

        foreach (var server in Database.GetServerDatabases())
        {
            try
            {
                var dbNodes = await server.GetDataContextAsync();

                foreach (var dbNode in dbNodes)
                {
                    var command = await dbNode.CreateCommandAsync(sql);
                    var userIdParameter = command.Parameters.Add("@userId", System.Data.SqlDbType.Int);
                    var queryHashParameter = command.Parameters.Add("@queryHash", System.Data.SqlDbType.Binary);
                    var validUntilParameter = command.Parameters.Add("@validUntil", System.Data.SqlDbType.DateTime);

                    userIdParameter.Value = user.Id;
                    queryHashParameter.Value = queryHash;
                    validUntilParameter.Value = DateTime.UtcNow.AddDays(7);

                    sqlCommands.Add(command);
                }
            }
            catch (ItemNotFoundException)
            {
                // A server whose data context raises ItemNotFoundException is skipped, and the
                // other servers still get their commands.
                continue;
            }
        }

        var sqlTimeout = Settings.Application.Current.SqlCommandExecuteMaximumSeconds;
        var transaction = sqlCommands.Select(x => x.Transaction).FirstOrDefault();

        var batches = SqlCommandBatch.CreateBatches(sqlCommands);

        foreach (var sqlCommandBatch in batches)
        {
            sqlCommandBatch.Send(timeoutSeconds: sqlTimeout, transaction);
        }

        // These values are set only on the in-memory user, for the mail template. The databases
        // hold the hash with a seven-day expiry.
        user.PasswordResetSecret = querySecret;
        user.PasswordResetSecretValidUntil = DateTime.UtcNow.AddDays(1);

        var smtpSettings = await SmtpSettings.GetCurrentSmtpSettingsAsync(cancellationToken);
        var mailService = Session.Current.GetResolver<IMailService>();

        try
        {
            bool result;
            try
            {
                // First attempt: the configured reset template, with the plain secret as
                // queryHash.
                result = await mailService.TrySendMailAsync(new ServerMail
                {
                    Template = smtpSettings.PasswordResetTemplate,
                    To = [ new ServerMailAddress { Address = user.Email!.Address, DisplayName = user.DisplayName ?? user.Username } ],
                    Variables = new Dictionary<string, object?>
                    {
                        {"queryHash", querySecret},
                        {"user", user},
                        {"personalMessage", ""}
                    },
                    CancellationToken = cancellationToken
                });
            }
            catch (Exception)
            {
                // If the first send throws, the fallback sends the default template with a user
                // object that holds the generated password. It then also tries the user's other
                // addresses with the reset template.
                var newPasswordUser = new NewPasswordUser
                {
                    Id = user.Id,
                    Username = user.Username,
                    Password = newPassword
                };
                result = await mailService.TrySendMailAsync(new ServerMail
                {
                    Template = smtpSettings.PasswordResetDefaultTemplate,
                    To = [ new ServerMailAddress { Address = user.Email.Address, DisplayName = user.DisplayName ?? user.Username } ],
                    Variables = new Dictionary<string, object?> { { "user", newPasswordUser } },
                    CancellationToken = cancellationToken
                });

                //Try to send mail to other emails.
                await mailService.TrySendMailToOtherEmailsOfUserAsync(user, smtpSettings.PasswordResetTemplate, new Dictionary<string, object?>
                {
                    {"queryHash", querySecret},
                    {"user", user}
                }, cancellationToken);
            }



            // A failed send deletes the user's tokens again and raises an error. The reset secret
            // already written to the databases is left in place.
            if (!result)
            {
                await DeleteUserTokensAsync(user.Id, cancellationToken);

                throw new Exception("Password reset e-mail cannot be sent at this moment.");
            }

            // Clearing the cache makes the following GetUserAsync read fresh data.
            ServerUser.Cache.Clear();

            return await GetUserAsync(user, cancellationToken);
        }
        finally
        {
            // Runs on success and on failure. Nulling the flag forces GetAllowedOperationsAsync to
            // recompute it. CancellationToken.None keeps this cleanup from being cancelled.
            using (await IsUserCountBelowLicenseLimitCacheLock.UpgradeableReadLockAsync(CancellationToken.None))
            {
                IsUserCountBelowLicenseLimitCache = null;
            }
        }
    }

    /// <summary>
    /// Clears every reset secret whose expiry is earlier than the database's current UTC time. This
    /// runs on all databases while holding the exclusive lock.
    /// </summary>
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using (await Database.ExclusivelyLockDatabaseAsync())
        {
            await UpdateDatabasesAsync(
                database =>
                    $@"UPDATE [{Constants.DbSchemaName}].[Users] set PasswordResetSecret=NULL, PasswordResetSecretValidUntil=NULL where PasswordResetSecretValidUntil < SYSUTCDATETIME()",
                cancellationToken: cancellationToken);
        }
    }

    #endregion

    #region Private methods
    
    /// <summary>
    /// Windows only API
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user,
        CancellationToken cancellationToken)
    {
        // The exclusive lock is held until the method returns, covering the whole multi-database
        // update.
        using var _ = await Database.ExclusivelyLockDatabaseAsync();

        // Besides the secrets, the statement resets MustBeRecreated to 0 and LastErrorMessage to
        // NULL for the row with the user's Id.
        await UpdateDatabasesAsync(
                x =>
                    $"Update [{Constants.DbSchemaName}].[Users] Set EmailVerificationSecret=@emailVerificationSecret, EmailVerificationSecretValidUntil=@emailVerificationSecretValidUntil, PasswordResetSecret=@passwordResetSecret, PasswordResetSecretValidUntil=@passwordResetSecretValidUntil, CookieSecret=@cookieSecret, LockSecret=@lockSecret, MustBeRecreated=0, LastErrorMessage=NULL Where Id=@user",
                p =>
                {
                    p.Add("@user", System.Data.SqlDbType.Int, user.Id);

                    p.Add("@emailVerificationSecret", System.Data.SqlDbType.VarBinary, user.EmailVerificationSecret);

                    // A null expiry is sent as DBNull.Value. Otherwise it is converted with
                    // ToUniversalTime, which treats an Unspecified kind as local time.
                    p.Add("@emailVerificationSecretValidUntil", System.Data.SqlDbType.DateTime,
                        user.EmailVerificationSecretValidUntil == null
                            ? DBNull.Value
                            : user.EmailVerificationSecretValidUntil?.ToUniversalTime());

                    p.Add("@passwordResetSecret", System.Data.SqlDbType.VarBinary, user.PasswordResetSecret);

                    p.Add("@passwordResetSecretValidUntil", System.Data.SqlDbType.DateTime,
                        user.PasswordResetSecretValidUntil == null
                            ? DBNull.Value
                            : user.PasswordResetSecretValidUntil?.ToUniversalTime());

                    p.Add("@lockSecret", System.Data.SqlDbType.VarBinary, user.LockSecret);
                    p.Add("@cookieSecret", System.Data.SqlDbType.VarBinary, user.CookieSecret);
                }, cancellationToken: cancellationToken);

        // The cache is cleared after the write so later reads do not return the previous secrets.
        ServerUser.Cache.Clear();
    }

    /// <summary>
    /// Deletes the user's rows from every table in OperatingDbTables, but only in the work
    /// database, allowing up to 30 seconds per database.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        const string sqlQueryTemplate = "DELETE FROM [{0}].[{1}] WHERE {2} = @id";

        await UpdateDatabasesAsync(db =>
        {
            using var stopwatchContext = new StopWatchService.Context($"RemoveAllUserReferencesAsync {user.Username} {db.Server.ServerName}:{db.Database}");
            var sqlCommandTexts = new List<string>();

            // Any database other than the work database gets an empty list, so no statement runs
            // there.
            if (db.Database != Constants.WorkDatabaseName)
            {
                return sqlCommandTexts;
            }

            foreach (var sqlTable in Constants.OperatingDbTables) //this must be here because we need to delete only in WorkDb
            {
                var queryColumn = "UserId";

                // The users table is keyed by Id, while the others use UserId. For the users table
                // the result is DELETE FROM [schema].[table] WHERE Id = @id.
                if (sqlTable == SqlUsers.TableOperatingName)
                {
                    queryColumn = "Id";
                }

                var sqlCommandText =
                    string.Format(sqlQueryTemplate, Constants.DbSchemaName, sqlTable, queryColumn);
                sqlCommandTexts.Add(sqlCommandText);
            }

            return sqlCommandTexts;
        },
        p =>
        {
                p.Add("@id", System.Data.SqlDbType.Int, user.Id);
        }, cancellationToken: cancellationToken, maximumSecondsPerDatabase: 30);
    }

    /// <summary>
    /// Removes the user's custom work-day settings rows from the work database only. All other
    /// databases get an empty list.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        const string sqlQueryTemplate = "DELETE FROM [{0}].[{1}] WHERE UserId=@userId";

        await UpdateDatabasesAsync(db =>
        {
            if (db.Database != Constants.WorkDatabaseName)
            {
                return [];
            }

            return new List<string>(new[]
            {
                string.Format(sqlQueryTemplate, Constants.DbSchemaName, WorkDaySettings.TableOperatingName)
            });
        },
        p =>
        {
            p.Add("@userId", System.Data.SqlDbType.Int, userId);
        }, cancellationToken: cancellationToken);
    }

    #endregion

    #region Other

    /// <summary>
    /// Wraps the given values in a ManicTimeUser. Every optional value defaults to null.
    /// </summary>
    public IUserSource CreateUserSource(
        string username,
        string? displayName = null,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        string? passwordResetSecret = null)
        => new ManicTimeUser(
            username,
            displayName,
            password,
            token,
            cookieSecret,
            lockSecret,
            passwordResetSecret);

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Sets IsActive to false through UpdateUserAsync and returns its result.
        return await UpdateUserAsync(serverUser, user => user.IsActive = false, true, cancellationToken);
    }

    /// <summary>
    /// Maps each user's Id to the operations the current user may perform on it. Duplicate Ids make
    /// ToDictionary throw.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        using var stopwatchContext = new StopWatchService.Context($"{nameof(GetAllowedOperationsAsync)}({currentUserId}, {Thread.CurrentThread.ManagedThreadId})");
        //cache settings
        using (await IsUserCountBelowLicenseLimitCacheLock.UpgradeableReadLockAsync(cancellationToken))
        {
            // The license check runs only while the cached flag is null, and its result stays
            // cached until ResetPasswordHardAsync clears it.
            IsUserCountBelowLicenseLimitCache ??= await IsUserCountBelowLicenseLimitAsync(cancellationToken);

            // The current user gets EditSelf and EditOthers. Any other user gets EditSelf only if
            // active, not deleted and under the license limit; otherwise the set is empty.
            return users.ToDictionary<ServerUser, int, IReadOnlySet<ServerUserOperation>>(user => user.Id,
                user =>
                    user.Id == currentUserId // current user can do anything...
                        ? new HashSet<ServerUserOperation>([ServerUserOperation.EditSelf, ServerUserOperation.EditOthers])
                        : user.IsActive && !user.Deleted && IsUserCountBelowLicenseLimitCache.Value // limit can be obtained only when users is actually active...
                            ? new HashSet<ServerUserOperation>([ServerUserOperation.EditSelf])
                            : new HashSet<ServerUserOperation>([]));
        }
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // Wraps the single user in a one-element list and reads back its entry by Id.
        var allowedOperations = (await GetAllowedOperationsAsync([user], currentUserId, cancellationToken))[user.Id];
        return allowedOperations.Contains(serverUserOperation);
    }
    #endregion
}
#pragma warning restore CA1416 // WINDOWS ONLY
