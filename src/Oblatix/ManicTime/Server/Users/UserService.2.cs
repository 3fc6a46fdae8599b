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
using Oblatix.ManicTime.Shared.Settings;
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
                await this.mailSendingService.SendBlockingUserFailMailIfAllowed(user);
                this.logger.LogError(
                    e,
                    $"Failed fetch info for windows user {user.Username}: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Resets a user's password.
        /// </summary>
        /// <param name="manicTimeUser">The user for whom the password is being reset.</param>
        /// <param name="cancellationToken">The cancellation token for the operation.</param>
        /// <returns>A task representing the asynchronous operation, which resolves with the server user.</returns>
        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var reset = this.dbContext.PasswordReset.FirstOrDefault(
                r => r.Token == manicTimeUser.ResetPasswordToken && r.Expiration >= DateTime.UtcNow);

            if (reset == null)
                return null;

            var user = this.GetUserByIdAsync(reset.UserId);
            var salt = this.GetSalt(user.Result.Id);

            var userFromDatabase = await this.dbContext.Users.FirstOrDefaultAsync(
                                       u =>
                                           u.Username == user.Result.Username
                                           && u.Password == salt + manicTimeUser.Password,
                                       cancellationToken: cancellationToken)
                                   ?? await GetUserAsync(
                                       user.Result.Username,
                                       salt + manicTimeUser.Password,
                                       cancellationToken);

            if (userFromDatabase == null)
                return null;

            var dbUser = await this.dbContext.Users.FirstOrDefaultAsync(
                u => u.Id == userFromDatabase.Id,
                cancellationToken);

            if (dbUser == null)
                return null;

            await Update(
                userFromDatabase.Id,
                p => p.Set(a => a.PasswordResetSecret, Guid.NewGuid().ToString(@"N")),
                cancellationToken);

            await this.dbContext.PasswordReset.Where(r => r.UserId == dbUser.Id).DeleteAsync(token: cancellationToken);

            return userFromDatabase;
        }

        public async Task<ServerUser> ResetPasswordHardAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            var serverUser =
                await this.dbContext.Users.FirstOrDefaultAsync(
                    u => u.Username == manicTimeUser.Username,
                    cancellationToken);

            if (serverUser == null)
                return null;

            if (serverUser.UserType != UserTypes.Web)
                return serverUser;

            await this.UnblockUserAsync(serverUser, cancellationToken);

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

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            try
            {
                var user = await this.GetUserByIdAsync(userId, cancellationToken);

                if (user.UserType != UserTypes.Web)
                {
                    return;
                }

                var hasMail = user.Email.IndexOf(PlaceholderMailPostfix, StringComparison.Ordinal) == -1;
                var userUpdate = Update(userId, u => u.Set(a => a.Email, email), cancellationToken);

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

                this.LogPerformedAction(
                    user,
                    WebLocalizations.HistoryEditedUser,
                    ServerHistoryActionType.UserUpdated,
                    HistoryActionCategory.UserUpdated,
                    email,
                    new ManicTimeUser(),
                    userId,
                    WebLocalizations.DetailEditedUser);

                await userUpdate;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to change user mail for user {userId} to {email}: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Removes all expired password reset requests from the database.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token for the operation.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            try
            {
                const int batchSize = 50; // the number of rows to be deleted can be big, we should batch it
                int deletedCount;

                do
                {
                    deletedCount = await this.dbContext.PasswordReset
                        .Where(resetRow => resetRow.Expiration < DateTime.UtcNow)
                        .Take(batchSize)
                        .DeleteAsync(token: cancellationToken);

                    if (deletedCount > 0)
                    {
                        this.logger.LogInformation($"Deleted {deletedCount} expired password resets");
                    }
                } while (deletedCount > 0);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed deleting expired password resets: {e.Message}");
            }
        }

        public async Task SetMailErrorAsync(
            int userId,
            string mailError,
            CancellationToken cancellationToken)
        {
            try
            {
                await this.dbContext.Users.Where(row => row.Id == userId)
                    .Set(server => server.MailError, mailError).UpdateAsync(cancellationToken);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed set mail error for user {userId}: {e.Message}");
            }
        }

        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            try
            {
                var leaveUser = this.serviceContext.leaveOfAbsencesService
                    .LeaveUsers.FirstOrDefault(u => u.UserId == user.UserId);
                if (leaveUser is not null)
                {
                    await this.serviceContext.leaveOfAbsencesService.RemoveReferencesAsync(leaveUser, this.dbContext);
                }

                var anualLeavesIds = this.serviceContext.leaveOfAbsencesService.AnnualLeaves
                    .Where(al => al.UserId == user.UserId).Select(a => a.Id).ToHashSet();
                var anualLeaveRemoved = await this.serviceContext.anualLeaveService.RemoveByIdsAsync(this.dbContext, anualLeavesIds);

                bool teamReferenceRemoved = false;
                foreach (var team in this.serviceContext.teamService.Teams.ToArray())
                {
                    if (team.Members.Any(m => m.UserId == user.UserId))
                    {
                        var t = this.serviceContext.teamService.GetCopy(team);
                        List<TeamMember> m = t.Members.ToList();
                        m.RemoveAll(v => v.UserId == user.UserId);
                        t.Members = m.ToArray();

                        bool success = await this.serviceContext.teamService.UpdateAsync(t, this.dbContext);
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

                
                if (leaveUser is null && anualLeaveRemoved is false
                    && this.serviceContext.leaveOfAbsencesService.AnnualLeaves.Any(al => al.UserId == user.UserId) is false 
                    && teamReferenceRemoved)
                {
                    // do nothing
                }
                else if (leaveUser is null)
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
                else if (this.serviceContext.leaveOfAbsencesService.AnnualLeaves.Any(al => al.UserId == user.UserId))
                {
                    this.logger.LogError(
                        "Error occured while remving user references from leaveOfAbsencesService since there are still some AnnualLeaves");
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, e.Message);
            }
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            foreach (var row in this.serviceContext.customWorkTimeService.CustomWorkTimeSettingsCollection
                .ToArray()
                .Where(a => a.OwnerId == userId))
            {
                await this.serviceContext.customWorkTimeService.Delete(this.dbContext, row.SettingsId);
            }
        }
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var services = this.serviceContext;
            var tlService = services.timelineService;
            var ownersTimelines = tlService
                    .Timelines
                    .Where(tm => tm.OwnerId == userId);

            foreach (var tl in services.archiveService.GetArchiveTimelines())
            {
                foreach (var otl in ownersTimelines)
                {
                    if (tl is GlobalPromotedTimeline && otl is MasterTimeline) { }
                    else if (tl is UserPromotedTimeline && otl is GlobalPromotedTimeline) { }
                    else
                    {
                        otl.IsPromoted = false;
                        otl.TargetTimelineId = null;
                        otl.TimelineType = tl.TimelineType;
                        otl.TargetTimelineName = tl.TimelineName;
                        otl.PromotedBy = null;
                        otl.PromotedId = null;
                        otl.PromotedTime = null;

                        await services.archiveService.PromoteTimelineAsync(otl.Id, this.dbContext, tl);
                    }
                }
            }

            foreach (var otl in ownersTimelines)
            {
                if (this.serviceContext.archiveService.FindTimelineById(otl.Id) is { } t)
                    this.serviceContext.archiveService.DeleteTimeline(t);

                await tlService.DeleteTimelineAsync(otl.Id, this.dbContext);
            }
        }

        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null) =>
            new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            try
            {
                await this.DisableAsync(serverUser, cancellationToken);
                await RemoveAllUserReferencesAsync(serverUser, cancellationToken);
                await DeleteUserTimelinesAsync(serverUser.UserId, cancellationToken);
                await DeleteCustomWorkTimeSettingsAsync(serverUser.UserId, cancellationToken);
                await this.serviceContext.mlinkService.RemoveUserLinksAsync(this.dbContext.ConnectionId, serverUser.UserId, cancellationToken);
            }
            catch (Exception e)
            {
                this.logger.LogError(e, e.Message);
            }

            return serverUser;
        }

        /// <summary>
        /// Determines whether the total number of non-deleted users is below the license limit.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token for asynchronous operation.</param>
        /// <returns>True if the number of users is below the license limit; otherwise, false.</returns>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var totalLicensedUsers = await this.licensedUsersCountService.GetTotalLicensedUsersCountAsync();
                var userCountInDatabase = await this.dbContext.Users.CountAsync(u => u.Deleted == false, cancellationToken);

                return userCountInDatabase < totalLicensedUsers;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, $"Failed to count users: {e.Message}");
                return false;
            }
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default)
        {
            var usersOperationBuilder = this.CreateUsersOperationBuilder();
            var serverUsers = users as ServerUser[] ?? users.ToArray();

            var result = serverUsers.ToDictionary(
                u => u.UserId,
                u => usersOperationBuilder.GetAllowedOperations(u));

            return result;
        }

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
    }
}
