/*
 * Two cleanup passes over the user store. One loads users, including those marked as deleted, and
 * removes the references of each deleted user. The other saves each user whose password reset
 * secret is undated or more than a day old, after clearing the reset.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task RemoveAllDeletedUserReferences(
		CancellationToken cancellationToken,
		Action<int, int>? statusHandler = null
	)
	{
		using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences", null);

		var users = await _userDatabase
			.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
			.ConfigureAwait(false);

		foreach (var user in users.Where(a => a.Deleted))
		{
			// Each removal is awaited before the next user starts.
			await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task RemoveAllExpiredPasswordResetsAsync(
		CancellationToken cancellationToken,
		Action<int, int>? statusHandler = null
	)
	{
		using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);

		var users = await _userDatabase
			.GetAsync(UserDatabaseQuery.All, cancellationToken)
			.ConfigureAwait(false);

		// Reset dated 25 hours ago gives TotalDays ≈ 1.04 and is cleared; 23 hours gives ≈ 0.96
		// and is kept.
		var usersWithResetToken = users.Where(a =>
			a.PasswordResetSecret != null
			&& (
				!a.PasswordResetDate.HasValue
				|| _timeProvider
					.GetUtcDateTimeNow()
					.Subtract(a.PasswordResetDate.Value)
					.TotalDays > 1
			)
		);

		foreach (var user in usersWithResetToken)
		{
			await _userDatabase
				.SaveAsync(user.RemoveResetPassword(), cancellationToken)
				.ConfigureAwait(false);
		}
	}
}
