/*
 * Performs two maintenance operations on stored users. One renames duplicate Windows-type
 * usernames so that only one user per name keeps it. The other resets a password once a submitted
 * reset secret matches the stored, encrypted one. Renaming loads every user, groups them by name,
 * picks one to keep per group and saves renamed copies of the rest. The reset looks up the user by
 * type and key, decrypts and compares the secret, then saves the new password hash with the token
 * and cookie secret encrypted.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using System.Threading;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Names are grouped case-insensitively, so "Bob" and "bob" count as duplicates; only
        // groups with more than one user remain.
        var emptyUsers = allUsers
            .Where(a => a.UserType == "Windows")
            .GroupBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(a => a.Key, a => a.ToArray())
            .Where(a => a.Value.Length > 1);

        foreach (var (username, users) in emptyUsers)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var windowsUser = authenticationType == "Windows" ? _windowsUserFinder.Find(username) : null;
            // Under Windows authentication, the user whose key matches the found account keeps the
            // name; otherwise the first user in the group does.
            var activeUser = windowsUser != null
                ? users.SingleOrDefault(a => windowsUser.UserKey.Equals(a.UserKey, StringComparison.OrdinalIgnoreCase)) ?? users[0]
                : users[0];

            var i = 0;
            foreach (var user in users.Where(a => a != activeUser))
            {
                // The suffix grows per renamed user: "bob_old", then "bob_old1", then "bob_old2".
                var newUsername = user.Username + "_old" + (i == 0 ? "" : i);
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                i++;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordAsync");
        // All four values must be non-empty, or an ArgumentException is thrown before any lookup.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
            || string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret)
        )
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var dbUser = users.SingleOrDefault();
        // Null means no user was found, no secret is stored, or the secrets differ.
        if (dbUser?.PasswordResetSecret == null || !ResetSecretsMatch(TripleDesCipher.Decrypt(dbUser.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var serverUser = dbUser.ResetPassword(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    private static bool ResetSecretsMatch(string? storedSecret, string providedSecret)
    {
        // FixedTimeEquals returns false for different lengths, and for equal lengths it takes the
        // same time wherever the bytes differ.
        return storedSecret != null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
    }
}
