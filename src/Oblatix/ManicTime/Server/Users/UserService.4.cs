/*
 * Records password resets, computes the operations allowed per user and fetches users through the
 * user database. Both reset and lookup query by user type and key and take at most one match. The
 * operations calculation reads the authentication type and license check once and shares them
 * across every user.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task<Oblatix.ManicTime.Shared.Users.ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser,
		CancellationToken cancellationToken)
	{
		using var profiler = Profiler.Task("UserService.ForgetPasswordAsync");

		if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
		{
			throw new ArgumentException("ForgetPassword arguments are missing.");
		}

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

		var user = users.SingleOrDefault();

		// A user with a non-empty lock secret is treated like a missing one: nothing is saved and
		// null is returned.
		if (user == null || !string.IsNullOrEmpty(user.LockSecret))
		{
			return null;
		}

		// The reset secret goes through TripleDesCipher.Encrypt before being passed to the user's
		// ForgetPassword update.
		var update = user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

		return await _userDatabase.SaveAsync(update, cancellationToken).ConfigureAwait(false);
	}

	public async Task<System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlySet<Oblatix.ManicTime.Shared.Users.ServerUserOperation>>> CalculateUsersAllowedOperationsAsync(
		System.Collections.Generic.IEnumerable<Oblatix.ManicTime.Shared.Users.ServerUser> users,
		int currentUserId,
		CancellationToken cancellationToken)
	{
		UsersAllowedOperationsBuilder usersOperationBuilder;

		var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

		var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

		usersOperationBuilder = new UsersAllowedOperationsBuilder(
			new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

		// ToDictionary throws if two users share a UserId; one builder computes every entry.
		return users.ToDictionary(a => a.UserId, user => usersOperationBuilder.CalculateFor(user));
	}

	public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
	{
		using var profiler = Profiler.Task("UserService.GetAsync");

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

		// SingleOrDefault returns null when no user matches and throws when more than one does.
		return users.SingleOrDefault();
	}
}
