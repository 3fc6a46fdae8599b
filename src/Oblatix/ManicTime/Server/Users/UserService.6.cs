/*
 * Runs two sequential maintenance passes over the user store, each loading users and then acting
 * on them one at a time: one passes every user flagged as deleted to RemoveAllUserReferencesAsync,
 * the other saves users whose password reset data is older than one day.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllDeletedUserReferences));
            // IncludeMarkedAsDeleted widens the query so that marked users are loaded for the
            // Deleted filter below.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            var deletedUsers = users.Where(a => a.Deleted);
            foreach (var user in deletedUsers)
            {
                // Users are processed one after another, so an exception stops the remaining
                // users.
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllExpiredPasswordResetsAsync));
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            // A reset must be strictly more than one day old: at 24 hours it is kept, at 25 hours
            // it is removed.
            var expiredResetUsers = users.Where(a =>
                a.PasswordResetSecret != null &&
                a.PasswordResetDate != null &&
                (_timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc) - a.PasswordResetDate.Value).TotalDays > 1);
            foreach (var user in expiredResetUsers)
            {
                await this._userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
