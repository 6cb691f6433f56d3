/*
 * Changes a user's email, checks whether a user may perform an operation, creates ManicTime users
 * and deactivates users, as part of UserService. Each write path loads or builds a ServerUser,
 * reassigns it from the record's own update methods and persists it with _userDatabase.SaveAsync.
 * The license check in IsUserCountBelowLicenseLimitAsync feeds both creation, where an over-limit
 * user is archived, and the allowed-operations calculation.
 */
using System.Security.Principal;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");
            // Filtering by a single id, so SingleOrDefault yields that user or null, and a missing
            // user becomes NotFoundException.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            if (serverUser == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }

            // ManicTime users pass the email as both the first and third Update arguments with
            // null last, while Windows users keep their username, display name and key and pass
            // the email last; any other UserType throws UserNotFoundException.
            serverUser = serverUser switch
            {
                { UserType: "ManicTime" } => serverUser.Update(email, serverUser.Name, email, null),
                { UserType: "Windows" } => serverUser.Update(serverUser.Username, serverUser.DisplayName, serverUser.UserKey, email),
                _ => throw new UserNotFoundException()
            };

            // When a password exists it is passed back unchanged, along with two newly generated
            // tokens that are each encrypted.
            if (serverUser.Password != null)
            {
                serverUser = serverUser.ResetPasswordHard(serverUser.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
            }

            // Saving with CancellationToken.None means the caller's token cannot cancel the write
            // once the update is built.
            await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
        }

        public async Task<bool> IsUserAllowedOperationAsync(ServerUser user, int currentUserId,
            ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // The license result is passed to the builder as its active flag.
            var isActive = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isActive));
            // True only when the computed set for the target user includes the requested
            // operation.
            return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.CreateUserAsync");
            // The direct cast throws InvalidCastException for any other IUserSource.
            var manicTimeSource = (ManicTimeUser)manicTimeUser;

            if (string.IsNullOrEmpty(manicTimeSource.LockSecret) || string.IsNullOrEmpty(manicTimeSource.Username) || !manicTimeSource.ValidateEmail())
                throw new ArgumentException("CreateUser arguments are invalid or missing.");

            var lockSecret = TripleDesCipher.Encrypt(manicTimeSource.LockSecret);
            var serverUser = ServerUser.CreateNew("ManicTime", manicTimeSource.UserKey, manicTimeSource.Username,
                manicTimeSource.DisplayName, email: null, firstName: null, lastName: null, phone: null, lockSecret);

            // A user at or over the license limit is still saved, but in archived state.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
            {
                serverUser = serverUser.Archive();
            }

            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> RemoveUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // Looks up by type and key rather than id; SingleOrDefault throws if more than one
            // record matches.
            var user = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user == null)
            {
                return null;
            }

            // The user is deactivated and saved, not deleted, and the saved record is returned.
            var oldUser = user!.Deactivate();
            return await _userDatabase.SaveAsync(oldUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
