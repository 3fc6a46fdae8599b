/*
 * Covers the user lifecycle: display names from the Windows domain, hard password resets, email
 * changes, mail error flags, deactivation and permission checks. Most changes go through Update,
 * which reloads the user, applies a change and saves it, and LogPerformedAction, which writes a
 * history row stamped with the current UTC time. DeactivateAsync runs a fixed sequence: lock the
 * user, strip leave, annual leave and team references, re-promote and delete their timelines,
 * remove them from global settings, and drop their user links.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Mail;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Utils;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// User service handling user creation, Active Directory syncs, lockouts, and password reset workflows.
    /// </summary>
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Looks the user up in the current domain by account name and copies the principal's
        /// display name onto the in-memory user. If no principal matches, FindByIdentity returns
        /// null and DisplayName becomes null. Any failure triggers a mail, is logged and is then
        /// rethrown to the caller.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            try
            {
                using (var pc = new PrincipalContext(ContextType.Domain))
                {
                    var any = Principal.FindByIdentity(
                        pc, IdentityType.Name, user.Username);

                    user.DisplayName = this.GetDisplayNameFromPrincipal(any);
                }
            }
            catch (Exception e)
            {
                // The mail goes out before logging, and the rethrow below still sends the original
                // exception to the caller.
                await this.mailSendingService.SendBlockingUserFailMailIfAllowed(user);
                this.logger.LogError(
                    e,
                    $"Failed fetch info for windows user {user.Username}: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Returns null when no user has that username. Non-web users come back unchanged, with no
        /// unlock, mail or history entry. Only web users are unlocked, sent a reset mail and
        /// recorded as reset by the requesting user.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            // Loads every user and matches the username with ordinal, case-sensitive equality. If
            // two users share a name, the first one found is used.
            var serverUser =
                (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken)).FirstOrDefault(
                    u => u.Username == manicTimeUser.Username);

            if (serverUser == null)
                return null;

            if (serverUser.UserType != UserTypes.Web)
                return serverUser;

            // Unlocks the account first, so the reset mail is sent for a user who is no longer
            // locked out.
            await this.UnlockUserAsync(serverUser, cancellationToken);

            await this.mailSendingService.SendRestPasswordMailAsync(serverUser, null);

            this.LogPerformedAction(
                serverUser,
                WebLocalizations.DetailPasswordResetWebUser,
                ServerHistoryActionType.ResetPassword,
                HistoryActionCategory.ResetPassword,
                null,
                manicTimeUser,
                serverUser.UserId,
                WebLocalizations.UpdatePasswordRemotly);

            return serverUser;
        }

        /// <summary>
        /// Only web users get a new address; other types return silently. Errors are logged and
        /// rethrown, including those from the pending save.
        /// </summary>
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            try
            {
                var user = await this.GetAsync(userId, cancellationToken);

                if (user.UserType != UserTypes.Web)
                {
                    return;
                }

                var hasMail = user.Email.IndexOf(PlaceholderMailPostfix, StringComparison.Ordinal) == -1;
                // The save is started but not awaited here. The mail error reset, the notification
                // and the history entry run first, and the save is awaited at the end.
                var userUpdate = Update(userId, u => u.Set(a => a.Email, email), cancellationToken);

                // Clears any stored mail error for the new address. SetMailErrorAsync swallows its
                // own failures, so this step never throws.
                await this.SetMailErrorAsync(userId, null, cancellationToken);

                if (hasMail)
                {
                    await this.mailSendingService.SendMailAsync(
                        user,
                        MailSenderLocalizations.UserService_BODY_CHANGED,
                        MailSenderLocalizations.SUBJECT_PASSWORD_NEW,
                        true,
                        true,
                        sc: cancellationToken);
                }

                // The history entry stores the new address as its value, with a freshly
                // constructed ManicTimeUser as the performer.
                this.LogPerformedAction(
                    user,
                    WebLocalizations.HistoryEditedUser,
                    ServerHistoryActionType.UserUpdated,
                    HistoryActionCategory.UserUpdated,
                    email,
                    new ManicTimeUser(),
                    userId,
                    WebLocalizations.DetailEditedUser);

                // Exceptions from the save surface here and reach the catch below.
                await userUpdate;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to change user mail for user {userId} to {email}: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// A null mailError clears the flag. Failures are only logged, so callers never see an
        /// exception from this method.
        /// </summary>
        public async Task SetMailErrorAsync(
            int userId,
            string mailError,
            CancellationToken cancellationToken)
        {
            try
            {
                await Update(userId, row => row.Set(server => server.MailError, mailError), cancellationToken);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed set mail error for user {userId}: {e.Message}");
            }
        }

        /// <summary>
        /// Removes the user from the leave service, annual leaves and team memberships. Every
        /// exception is caught and logged, so deactivation carries on even if cleanup fails.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            try
            {
                var leaveUser = _leaveService
                    .LeaveUsers.FirstOrDefault(u => u.UserId == user.UserId);
                if (leaveUser is not null)
                {
                    await _leaveService.RemoveReferencesAsync(leaveUser);
                }

                // Collects the ids of the user's annual leaves into a set, so they can be removed
                // in one call.
                var anualLeavesIds = _annualLeaveDatabase.AnnualLeaves
                    .Where(al => al.UserId == user.UserId).Select(a => a.Id).ToHashSet();
                var anualLeaveRemoved = await _annualLeaveDatabase.RemoveByIdsAsync(anualLeavesIds);

                // Starts as true when the user belongs to no team, so "nothing to remove" counts
                // as success. Below it becomes true after any successful team update, even if
                // other updates fail.
                bool teamReferenceRemoved = !_teamDatabase.Teams.Any(team => team.Members.Any(m => m.UserId == user.UserId));
                // Iterates over a snapshot array, so updates to teams cannot change the collection
                // being enumerated.
                foreach (var team in _teamDatabase.Teams.ToArray())
                {
                    if (team.Members.Any(m => m.UserId == user.UserId))
                    {
                        // The record copy gets a new Members array without this user. The original
                        // team object's array is not edited in place.
                        var t = team with { };
                        List<TeamMember> m = t.Members.ToList();
                        m.RemoveAll(v => v.UserId == user.UserId);
                        t.Members = m.ToArray();

                        // A failed team update is logged and the loop moves on to the next team.
                        bool success = await _teamDatabase.UpdateAsync(t);
                        if (success is false)
                        {
                            this.logger.LogError($"Could not remove user id {user.UserId} from team id {team.Id}");
                        }
                        else
                        {
                            teamReferenceRemoved = true;
                        }
                    }
                }

                if (teamReferenceRemoved is false)
                {
                    this.logger.LogError($"Could not remove references of user from teams with, id {user.UserId}");
                }

                
                // The empty branch covers the case where there was nothing to remove. Otherwise
                // the else-if chain logs only the first remaining problem, in this order: leave
                // service, annual leave removal result, teams, then annual leaves still present.
                if (leaveUser is null && anualLeaveRemoved is false
                    && _annualLeaveDatabase.AnnualLeaves.Any(al => al.UserId == user.UserId) is false 
                    && teamReferenceRemoved)
                {
                    // do nothing
                }
                else if (_leaveService.LeaveUsers.Any(u => u.UserId == user.UserId))
                {
                    this.logger.LogError("Error occured while remving user references from leaveService");   
                }
                else if (anualLeaveRemoved is false)
                {
                    this.logger.LogError("Error occured while remving user references from annualLeaveService");   
                }
                else if (teamReferenceRemoved is false)
                {
                    this.logger.LogError("Error occured while remving user references from teamService");   
                }
                else if (_annualLeaveDatabase.AnnualLeaves.Any(al => al.UserId == user.UserId))
                {
                    this.logger.LogError(
                        "Error occured while remving user references from leaveOfAbsencesService since there are still some AnnualLeaves");
                }
            }
            catch (Exception e)
            {
                // Swallows the exception after logging it, unlike the other deactivation steps.
                this.logger.LogError(e, e.Message);
            }
        }

        /// <summary>
        /// Custom work time settings are removed by taking the user out of the global settings.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            await RemoveUserFromGlobalSettings(userId, cancellationToken);
        }
        /// <summary>
        /// Re-promotes each timeline owned by the user against the archive timelines, then deletes
        /// them from the archive and from the timeline service.
        /// </summary>
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var tlService = _timelineService;
            // A deferred query, so it is re-evaluated against the timeline service every time it
            // is enumerated below.
            var ownersTimelines = tlService
                    .Timelines
                    .Where(tm => tm.OwnerId == userId);

            // Every pairing of archive timeline and owned timeline is visited. Two pairings are
            // skipped: a global-promoted archive timeline with a master owned timeline, and a
            // user-promoted archive timeline with a global-promoted owned timeline.
            foreach (var tl in _archiveService.GetArchiveTimelines())
            {
                foreach (var otl in ownersTimelines)
                {
                    if (tl is GlobalPromotedTimeline && otl is MasterTimeline) { }
                    else if (tl is UserPromotedTimeline && otl is GlobalPromotedTimeline) { }
                    else
                    {
                        // Clears the promotion state and takes the type and name from the archive
                        // timeline before promoting. With several archive timelines, these fields
                        // are overwritten on each pass.
                        otl.IsPromoted = false;
                        otl.TargetTimelineId = null;
                        otl.TimelineType = tl.TimelineType;
                        otl.TargetTimelineName = tl.TimelineName;
                        otl.PromotedBy = null;
                        otl.PromotedId = null;
                        otl.PromotedTime = null;

                        await _archiveService.PromoteTimelineAsync(otl, tl);
                    }
                }
            }

            // Archive removal happens only when the archive knows the id. Deletion from the
            // timeline service always runs, with "Deactivate" as the reason.
            foreach (var otl in ownersTimelines)
            {
                if (_archiveService.FindTimelineById(otl.Id) is { } t)
                    _archiveService.DeleteTimeline(t);

                await tlService.DeleteTimelineAsync(otl.TimelineKey, "Deactivate", cancellationToken: cancellationToken);
            }
        }

        /// <summary>
        /// Builds a ManicTimeUser from the given values. Any value that is not supplied is passed
        /// through as null.
        /// </summary>
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null) =>
            new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

        /// <summary>
        /// Locks the user before any cleanup. Reference removal swallows its own errors, but a
        /// failure in any other step is logged and rethrown, and the steps after it are not run.
        /// Returns the same instance it was given.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            try
            {
                await this.LockUserAsync(serverUser, cancellationToken);
                await RemoveAllUserReferencesAsync(serverUser, cancellationToken);
                await DeleteUserTimelinesAsync(serverUser.UserId, cancellationToken);
                await DeleteCustomWorkTimeSettingsAsync(serverUser.UserId, cancellationToken);
                await _userLinkService.RemoveUserLinksAsync(serverUser.UserId, cancellationToken);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, e.Message);
                throw;
            }

            return serverUser;
        }

        /// <summary>
        /// Returns the permitted operations for each user, keyed by user id.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            return await CalculateUsersAllowedOperationsAsync(users, currentUserId, cancellationToken);
        }

        /// <summary>
        /// Computes operations for this single user, reads its entry by UserId and checks
        /// membership. A denied operation is logged as a warning and yields false.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(
            ServerUser user,
            int currentUserId,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default)
        {
            var permittedOperation =
                (await this.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken))[
                    user.UserId].Contains(serverUserOperation);

            if (permittedOperation == false)
            {
                this.logger.LogWarning(
                    $"Blocked access for user id {user.UserId}, since the operation type {serverUserOperation.Type.ToString()} is not permitted for this user");
            }

            return permittedOperation;
        }
    
        /// <summary>
        /// An address with this ending stands in for a missing one.
        /// </summary>
        private const string PlaceholderMailPostfix = "@placeholder.invalid";

        /// <summary>
        /// This piece's name for the class's logger.
        /// </summary>
        private ILogger<UserService> logger => _logger;

        /// <summary>
        /// Returns null for a null principal. Otherwise it uses DisplayName, or falls back to Name
        /// when DisplayName is null: a principal with DisplayName null and Name "jdoe" gives
        /// "jdoe".
        /// </summary>
        [SupportedOSPlatform("windows")]
        private string GetDisplayNameFromPrincipal(Principal principal) => principal?.DisplayName ?? principal?.Name;

        /// <summary>
        /// Saves the user with the id as the change gives it.
        /// </summary>
        private async Task<ServerUser> Update(int userId, Func<ServerUser, ServerUser> change, CancellationToken cancellationToken) =>
            await _userDatabase.SaveAsync(change(await GetAsync(userId, cancellationToken)), cancellationToken);

        /// <summary>
        /// Records an action done on a user in the user history.
        /// </summary>
        private void LogPerformedAction(ServerUser user, string action, ServerHistoryActionType actionType, HistoryActionCategory category,
            string value, ManicTimeUser performedBy, int userId, string detail) =>
            _userDatabase.InsertHistory(userId, performedBy.Username, actionType, category, string.Format(action, user.Username), detail, value,
                _timeProvider.GetUtcNow().UtcDateTime);
    }
}
