/*
 * Deletes and saves server users. Delete soft-deletes a user found by id, then clears the user's
 * references, drops their custom work time entries from global settings and deletes the timelines
 * they own, in that order. Deleting an absent or already-deleted user does nothing. SaveAsync
 * matches users by OIDC subject, so saving the same subject twice updates one record instead of
 * adding a second.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(Delete)}"))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                    .ConfigureAwait(false);

                // No match gives null. More than one user for the id makes SingleOrDefault throw.
                var user = users.SingleOrDefault();
                if (user == null ||
                    user.Deleted)
                {
                    return;
                }

                // The saved result replaces user, so the cleanup steps work on the record that
                // SaveAsync returned. Cleanup starts only after the deleted state is stored.
                user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken)
                    .ConfigureAwait(false);

                await RemoveAllUserReferencesAsync(user, cancellationToken)
                    .ConfigureAwait(false);
                await RemoveUserFromGlobalSettings(user.UserId, cancellationToken)
                    .ConfigureAwait(false);
                await RemoveUserFromTimelines(user.UserId, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private async Task RemoveUserFromGlobalSettings(
            int userId,
            CancellationToken cancellationToken)
        {
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

            // With OpenIdConnect authentication and multitenancy both on, the general updater is
            // used; otherwise the updater scoped to global settings is used. The updater is
            // disposed when the method ends, whether or not it commits.
            using var globalAppSettingsUpdater = globalAppSettingsSnapshot.AuthenticationType() == "OpenIdConnect" &&
                                                 globalAppSettingsSnapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)  // Cancellation may create frankenstein global settings
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            var workTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();

            // Entries are matched by key string: for userId 42, only entries whose UserKey is
            // "User-42" are removed.
            var userWorkTimes = workTimes.Where(x => x.UserKey == $"User-{userId}").ToArray();
            // The commit runs only when something was removed, so unchanged settings are never
            // rewritten.
            if (userWorkTimes.Any())
            {
                workTimes.RemoveRange(userWorkTimes);

                globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(workTimes);

                // Unlike acquiring the updater, the commit honours the caller's token.
                await globalAppSettingsUpdater.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private async Task RemoveUserFromTimelines(
            int userId,
            CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken)
                .ConfigureAwait(false);

            // The user's timelines are the ones it owns.
            foreach (var timeline in timelines.Where(x => x.OwnerId == userId))
            {
                // Each owned timeline is deleted one at a time, with "DeleteUser" passed as the
                // reason.
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> SaveAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(UserService)}.{nameof(SaveAsync)}"))
            {
                // If several users share the subject, FirstOrDefault takes the first one.
                var maybeExisting = (await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithOidcSubjects(manicTimeUser.OidcSubject),
                    cancellationToken)
                .ConfigureAwait(false)).FirstOrDefault();

                ServerUser serverUser;
                if (maybeExisting != null)
                {
                    // An existing record is merged with the incoming user through Update before
                    // saving.
                    serverUser = await _userDatabase.SaveAsync(maybeExisting.Update(manicTimeUser), cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    serverUser = await _userDatabase.SaveAsync(manicTimeUser, cancellationToken)
                        .ConfigureAwait(false);
                }

                return serverUser;
            }
        }
    }
}
