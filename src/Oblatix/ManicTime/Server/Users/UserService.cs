using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Security.Claims;
using Oblatix.ManicTime.Server.Contract;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Mail;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Screenshots;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// Service used for user management
    /// </summary>
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Database that provides access to stored users
        /// </summary>
        private readonly IUserDatabase _userDatabase;

        /// <summary>
        /// Database that provides access to stored server roles
        /// </summary>
        private readonly ServerRoleDatabase _serverRoleDatabase;

        /// <summary>
        /// Database that provides access to stored user teams
        /// </summary>
        private readonly TeamDatabase _teamDatabase;

        /// <summary>
        /// Leave service
        /// </summary>
        private readonly LeaveService _leaveService;

        /// <summary>
        /// Leave type database
        /// </summary>
        private readonly LeaveTypeDatabase _leaveTypeDatabase;

        /// <summary>
        /// Used to search for Windows users
        /// </summary>
        private readonly IWindowsUserFinder _windowsUserFinder;

        /// <summary>
        /// Service used to create user timelines
        /// </summary>
        private readonly ITimelineService _timelineService;

        /// <summary>
        /// Used to hash passwords
        /// </summary>
        private readonly PasswordHasher _passwordHasher;

        /// <summary>
        /// Service used to check if screenshots are disabled & can log diagnostics data when screenshot processing takes too long.
        /// </summary>
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;

        /// <summary>
        /// Provides access to global application settings
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;

        /// <summary>
        /// Used to log info for this class
        /// </summary>
        private readonly ILogger<UserService> _logger;

        /// <summary>
        /// Token generator used to log in users
        /// </summary>
        private readonly TokenGenerator _tokenGenerator;

        /// <summary>
        /// Provides access to functionality required to log in users
        /// </summary>
        private readonly IUserContextScopeFactory _userContextScopeFactory;

        /// <summary>
        /// Multitenancy settings
        /// </summary>
        private readonly IMultitenancySettings _multitenancySettings;

        /// <summary>
        /// Used to notify other devices and clients about configuration changes, etc.
        /// </summary>
        private readonly NotificationService _notificationService;

        /// <summary>
        /// Database with tag combination lists.
        /// </summary>
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;

        /// <summary>
        /// Database with annual leave objects.
        /// </summary>
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;

        /// <summary>
        /// Assignment updater factory.
        /// </summary>
        private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

        private readonly TimeProvider _timeProvider;
        private readonly LicenseInfoProvider _licenseReader;
        private readonly MailSendingService mailSendingService;
        private readonly ArchiveService _archiveService;
        private readonly UserLinkService _userLinkService;


        public bool CanEditUsers => true;

        public UserService(IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase,
            AssignmentUpdaterFactory assignmentUpdaterFactory,
            TimeProvider timeProvider)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            _assignmentUpdaterFactory = assignmentUpdaterFactory;
            _timeProvider = timeProvider;

            _licenseReader = serviceProvider.GetRequiredService<LicenseInfoProvider>();
            mailSendingService = serviceProvider.GetRequiredService<MailSendingService>();
            _archiveService = serviceProvider.GetRequiredService<ArchiveService>();
            _userLinkService = serviceProvider.GetRequiredService<UserLinkService>();
        }

        /// <summary>
        /// Deletes specified user account
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            var usersToBeDeleted = new List<int>();

            // The admin, guest and system usernames are locked in this fixed order, so deletes run
            // one at a time. GetOrCreateUserAsync locks by user type and key, not by these names.
            using (await _getOrCreateUserLock.LockAsync(ManicTimeUser.Admin.Username, cancellationToken))
            using (await _getOrCreateUserLock.LockAsync(ManicTimeUser.Guest.Username, cancellationToken))
            using (await _getOrCreateUserLock.LockAsync(ManicTimeUser.System.Username, cancellationToken))
            {
                var userToDelete = await GetAsync(userId, cancellationToken);

                // Deleting an id that does not exist does nothing. Nothing is queued for cleanup
                // and no in-memory state is revoked.
                if (!userToDelete.CheckExists())
                {
                    return;
                }

                _userDatabase.DeleteUser(userId);
                usersToBeDeleted.Add(userId);

                // Also remove impersonated users, fixes #78839
                var impersonatedUsers = GetImpersonatedUsers(userToDelete);
                // Impersonated accounts belonging to the deleted user are deleted too, and their
                // ids are queued for the same reference cleanup.
                foreach (var impersonatedUser in impersonatedUsers)
                {
                    _userDatabase.DeleteUser(impersonatedUser.Id);
                    usersToBeDeleted.Add(impersonatedUser.Id);
                }
            }

            // Persist the list of deleted user IDs in the database. This allows
            // the References Cleanup Service to periodically check whether any
            // data still references a user who has already been removed.
            usersToBeDeleted.ForEach(id => _userDatabase.InsertUserIdToBeDeleted(id));

            // Remove only in-memory references (userContextScopes, security context, mined commands)
            _userContextScopeFactory.RevokeUser(userId);
        }

        /// <summary>
        /// Removes data that has references to already deleted users.
        /// Updates data lists, adds an alert (if the list has already been updated before) and resets the flag.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            var userIds = _userDatabase.GetUserIdsToBeDeleted();

            // When going through the user-scopes list and removing data, references to the user might be restored, thus the sequence above has to be repeated. 
            // While not elegant, it's better than not ensuring complete removal of all references to the user to be deleted. 
            var referencesAreRestoredAfterRemoval = true;
            // The loop runs until a full pass finds no leftover computer references for any queued
            // user; running the cleanup services can put references back, so one pass is not
            // enough. Each outer pass repeats all cleanup work for every queued id.
            while (referencesAreRestoredAfterRemoval)
            {
                foreach (var userId in userIds)
                {
                    // Scopes are walked in reverse of the order returned for revoke. Each scope is
                    // disposed at the end of its iteration, before the next scope is created.
                    foreach (var subUserContext in _userContextScopeFactory
                                 .GetUserContextScopesForRevoke(userId).Reverse())
                    {
                        await using var scope = subUserContext.CreateAsyncScope();
                        // Screenshot lists are downloaded before the computer references are
                        // removed, and the images found are uploaded again only after every other
                        // update in this scope has run.
                        var screenshotDownloadResult = await scope.Resolve<ScreenshotsDownloadService>()
                            .DownloadDesktopScreenshotListsAsync(cancellationToken);
                        var computerRemover = scope.Resolve<ComputerRemover>();

                        // Computer references are removed first, so the category, productivity,
                        // theme, risk, to-do and suggestion updates below all work on data that no
                        // longer holds them.
                        await computerRemover.RemoveReferencesAsync(cancellationToken);

                        var categoryAssignmentUpdateService = scope.Resolve<CategoryAssignmentUpdateService>();
                        var riskProfileService = scope.Resolve<RiskProfileService>();
                        await categoryAssignmentUpdateService.UpdateCategoryAssignmentsAsync(cancellationToken);
                        var productivityRuleService = scope.Resolve<ProductivityRuleService>();
                        await productivityRuleService.UpdateProductivityRulesAsync(cancellationToken);
                        var developmentThemesService = scope.Resolve<DevelopmentThemesService>();
                        await developmentThemesService.UpdateDevelopmentThemesAsync(cancellationToken);

                        var categoryDatabase = scope.Resolve<CategoryDatabase>();
                        await categoryDatabase.UpdateCategoriesHavingReferenceToDeletedUserAsync(cancellationToken);
                        // Risk profiles are evaluated only after the categories are updated, so
                        // the evaluation sees the category data without the deleted user.
                        await riskProfileService.EvaluateRiskProfilesAsync(cancellationToken);
                        await scope.Resolve<ToDoService>().UpdateToDoListsAsync(updateOnlyLastModifiedToDos: false, cancellationToken);
                        await scope.Resolve<ProductiveBitSuggestionsService>()
                            .UpdateProductivityBitSuggestionsAsync(cancellationToken);

                        var screenshotListWebUploadService = scope.Resolve<ScreenshotsWebUploadService>();
                        // The upload runs only when the download returned images and the upload
                        // service resolved; an empty image list skips it.
                        if (screenshotDownloadResult.ImagesToUpload.Any() && screenshotListWebUploadService != null)
                        {
                            await screenshotListWebUploadService.UploadScreenshotsAndSelectLatestAsync(
                                screenshotDownloadResult.ImagesToUpload, cancellationToken);
                        }
                    }
                }

                // The flag is cleared before the check, so it stays false only when no scope of
                // any queued user still reports computer references.
                referencesAreRestoredAfterRemoval = false;
                userIds.ForEach(userId =>
                {
                    foreach (var subUserContext in _userContextScopeFactory
                                 .GetUserContextScopesForRevoke(userId).Reverse())
                    {
                        // A synchronous scope is enough here because the check only reads whether
                        // references exist.
                        using var scope = subUserContext.CreateScope();
                        var computerRemover = scope.Resolve<ComputerRemover>();
                        if (computerRemover.ReferencesExist())
                        {
                            referencesAreRestoredAfterRemoval = true;
                        }
                    }
                });
            }

            // The removal indicator is reset only after a pass finds no remaining references. If
            // cancellation or an exception ends the loop first, the indicator stays set and the
            // queued ids are kept for the next run.
            _userDatabase.ResetDeletedUsersRemovalIndicator();
        }


        /// <summary>
        /// One keyed lock per username. GetOrCreateUserAsync holds it while it looks up and
        /// inserts, so two callers with the same username cannot both create an account.
        /// </summary>
        readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

        /// <summary>
        /// Gets the user with the id, if it exists.
        /// </summary>
        public async Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken) =>
            (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)).SingleOrDefault();

        /// <summary>
        /// Gets the user with the username, if it exists; the first when several share it.
        /// </summary>
        public async Task<ServerUser> GetAsync(string username, CancellationToken cancellationToken) =>
            (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken)).FirstOrDefault(a => a.Username == username);

        /// <summary>
        /// A new user starts with an empty password and email and is unlocked. Creating a user who
        /// already exists is not checked here, so callers should go through GetOrCreateUserAsync.
        /// </summary>
        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            var user = new ServerUser(manicTimeUser.Username)
            {
                Password = "",
                Email = "",
                Locked = false,
            };

            // A Windows source with a Sid gets its screen name as the display name, and falls back
            // to the Windows username when no screen name resolves.
            if (manicTimeUser is WindowsUser winUser && winUser.Sid != null)
            {
                var screenName = await ScreenNameResolver.ResolveAsync(winUser.Sid, cancellationToken);
                user.Name = screenName ?? winUser.Username;
            }

            _userDatabase.InsertUser(user);

            // The user is read back by username so the returned object carries the values the
            // database assigned, such as the id, before a profile is resolved for it.
            var newUser = await GetAsync(user.Username, cancellationToken);

            await ResolveProfileForNewUserAsync(newUser, cancellationToken);

            return newUser;
        }

        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var serverUser = await GetAsync(user, cancellationToken);

            if (!serverUser.CheckExists())
            {
                throw new InvalidOperationException("Cannot unlock non existing user.");
            }

            _userDatabase.UnlockUser(serverUser.UserId);

            // The user is read back after the update, and the call fails unless the stored record
            // is really unlocked.
            serverUser = await GetAsync(user, cancellationToken);

            if (!serverUser.CheckExists() || serverUser.Locked)
            {
                throw new InvalidOperationException("Operation failed.");
            }

            return serverUser;
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            // The built-in admin account can never be locked, which stops the server from losing
            // its admin access.
            if (user is ManicTimeUser admin && admin == ManicTimeUser.Admin)
            {
                throw new InvalidOperationException("Cannot deactivate admin account.");
            }

            var serverUser = await GetAsync(user, cancellationToken);

            if (!serverUser.CheckExists())
            {
                throw new InvalidOperationException("Cannot deactivate non existing user.");
            }

            _userDatabase.LockUser(serverUser.UserId);

            // As in unlocking, the result is read back from the database to confirm the lock was
            // stored.
            serverUser = await GetAsync(user, cancellationToken);

            if (!serverUser.CheckExists() || !serverUser.Locked)
            {
                throw new InvalidOperationException("Operation failed.");
            }

            return serverUser;
        }

        public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
        {
            var user = await GetAsync(userId, cancellationToken);
            if (!user.CheckExists())
                throw new ValidationException("User not found.");

            // A null team id clears the primary team without any membership check. A team id must
            // be one of the user's team roles.
            if (primaryTeamId.HasValue)
            {
                var teamRoles = await _userDatabase.GetTeamRolesAsync(userId);
                if (!teamRoles.Any(tr => tr.TeamId == primaryTeamId.Value))
                    throw new ValidationException("User is not a member of the specified team.");
            }

            _userDatabase.SetPrimaryTeamId(userId, primaryTeamId);

            return await GetAsync(userId, cancellationToken);
        }

        /// <summary>
        /// Updates user details (name, email, manager info, and primary team) from Active Directory.
        /// Only processes users with a valid SourceUserId (ObjectGUID) and doesn't fail if one user fails to update.
        /// </summary>
        /// <param name="users">Users to update from Active Directory.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        [SupportedOSPlatform("windows")]
        public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            var userList = users.ToList();

            _logger.Information($"Starting Active Directory user details update. SearchRoot: {_globalAppSettings.ActiveDirectorySearchRoot}");

            // Precompute lookup dictionaries once, outside the loop, to avoid O(N²) linear scans.
            // - managersBySourceUserId: match a user's ManagerSourceUserId to a ServerUser
            // - managersByEmail: fallback when SourceUserId is not available
            var managersBySourceUserId = userList
                .Where(u => u.SourceUserId != null)
                .ToDictionary(u => u.SourceUserId!);
            var managersByEmail = userList
                .Where(u => !string.IsNullOrEmpty(u.Email))
                .GroupBy(u => u.Email, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var user in userList)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (user.SourceUserId == null)
                {
                    _logger.Warning($"User '{user.Username}' has no SourceUserId (ObjectGUID) - skipping Active Directory update");
                    continue;
                }

                _logger.Debug($"Updating Active Directory info for user '{user.Username}'");

                try
                {
                    var adInfo = LoadUserInformationFromActiveDirectory(user.SourceUserId);

                    if (adInfo == null)
                    {
                        _logger.Warning($"User '{user.Username}' not found in Active Directory - skipping update");
                        continue;
                    }

                    ServerUser? manager = null;

                    // The manager is looked up by SourceUserId first and by email second. If
                    // neither matches, or no manager is given in the directory, the manager is
                    // null, and that null is written below.
                    if (adInfo.ManagerSourceUserId != null)
                    {
                        if (managersBySourceUserId.TryGetValue(adInfo.ManagerSourceUserId, out var byId))
                        {
                            manager = byId;
                            _logger.Debug($"Found manager '{manager.Username}' for user '{user.Username}' by SourceUserId");
                        }
                        else if (adInfo.ManagerEmail != null)
                        {
                            if (managersByEmail.TryGetValue(adInfo.ManagerEmail, out var byEmail))
                            {
                                manager = byEmail;
                                _logger.Debug($"Found manager '{manager.Username}' for user '{user.Username}' by ManagerEmail");
                            }
                            else
                            {
                                _logger.Warning($"Manager for user '{user.Username}' not found in ManicTime by ManagerSourceUserId ('{adInfo.ManagerSourceUserId}') or ManagerEmail ('{adInfo.ManagerEmail}')");
                            }
                        }
                        else
                        {
                            _logger.Warning($"Manager for user '{user.Username}' not found in ManicTime by ManagerSourceUserId ('{adInfo.ManagerSourceUserId}') and no ManagerEmail available for fallback lookup");
                        }
                    }

                    // Primary team resolution:
                    string primaryTeamName;
                    // The format is used only when it is switched on and not blank. For example,
                    // the format "AD {0}" with the department "Sales" gives "AD Sales". A missing
                    // department becomes an empty string.
                    if (_globalAppSettings.ActiveDirectoryDepartmentApplyTeamNameFormat &&
                        !string.IsNullOrWhiteSpace(_globalAppSettings.ActiveDirectoryDepartmentTeamNameFormat))
                    {
                        // Format the raw department into the ManicTime team name pattern.
                        // {0} is replaced with the department value retrieved from Active Directory.
                        primaryTeamName = string.Format(_globalAppSettings.ActiveDirectoryDepartmentTeamNameFormat,
                            adInfo.Department ?? "");
                    }
                    else
                    {
                        // Department is used directly as a raw team name.
                        primaryTeamName = adInfo.Department ?? "";
                    }

                    // Always fetch primary team from database, because the adInfo.Department may be a different value from the team name matched by the updateServerUser.PrimaryTeam. 
                    // There is a possibility the primaryTeamName in database is team name, which is already exists for another company Domain organization
                    var primaryTeam = await _teamDatabase.FindActiveByNameAsync(primaryTeamName, cancellationToken);
                    // If no active team matches, the user keeps the current primary team instead
                    // of having it cleared.
                    if (primaryTeam == null)
                        _logger.Warning($"Department '{primaryTeamName}' not found in ManicTime as a team for user '{user.Username}'");

                    // Name, email, manager, source id, team and lock state come from the
                    // directory. The full name is used only when both the first and last name are
                    // present. Id, password, configuration and the Windows flag are copied from
                    // the existing user.
                    var updatedUser = new ServerUser(user.Username)
                    {
                        Name = adInfo.FirstName != null && adInfo.LastName != null
                            ? $"{adInfo.FirstName} {adInfo.LastName}"
                            : user.Name,
                        Email = adInfo.Email ?? user.Email,
                        SourceEmail = adInfo.Email ?? user.SourceEmail,
                        User = manager,
                        SourceUserId = adInfo.SourceUserId,
                        PrimaryTeam = primaryTeam ?? user.PrimaryTeam,
                        Locked = adInfo.IsDisabled,

                        // Preserve existing data that shouldn't be overwritten
                        Password = user.Password,
                        Id = user.Id,
                        Configuration = user.Configuration,
                        IsWindowsUser = user.IsWindowsUser
                    };

                    _userDatabase.UpdateUser(updatedUser);

                    _logger.Information($"Successfully updated user '{user.Username}' from Active Directory. Name: '{updatedUser.Name}', Email: '{updatedUser.Email}', Manager: '{updatedUser.User?.Username ?? "none"}', PrimaryTeam: '{updatedUser.PrimaryTeam?.Name ?? "none"}', IsDisabled: {adInfo.IsDisabled}");
                }
                catch (ValidationException ex)
                {
                    _logger.Warning(ex, $"Validation error updating user '{user.Username}' from Active Directory (possible duplicate email from suspended account) - skipping");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to update user '{user.Username}' from Active Directory (SourceUserId: {user.SourceUserId}) - skipping and continuing with other users");
                }
            }

            _logger.Information($"Completed Active Directory user details update. Total users: {userList.Count}");
        }

        /// <summary>
        /// Renames users whose username (Windows user name) and/or email (Windows account email) already exists for other users.
        /// Appends SourceUserId, creates the user account already created with the same username, moves all of the old user account references to the newly created one and removes it.
        /// </summary>
        /// <param name="cancellationToken"></param>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            _logger.Information($"Processing TryRenameDuplicateWindowsUserNamesAsync");

            var duplicateUsernames = _userDatabase.GetDuplicateWindowsUsernames();
            _logger.Information($"Renaming duplicate usernames for '{duplicateUsernames.Length}' users");

            //Repeat the search for users and process until all have been renamed
            while (duplicateUsernames.Length > 0)
            {
                foreach (var duplicateUsername in duplicateUsernames)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var usersWithDuplicateUsername = _userDatabase
                        .FindManyUsersByWindowsUsername(duplicateUsername.Username);

                    var usersRenamed = 0;

                    foreach (var userWithDuplicateUsername in usersWithDuplicateUsername)
                    {
                        _logger.Debug($"Rename duplicate user username: '{duplicateUsername.Username}' with sourceUserId: '{userWithDuplicateUsername.ManicTimeUser.SourceUserId}'");

                        // The new name appends the source id to the old name. For example,
                        // "jsmith" with source id "abc" becomes "jsmith@abc". SourceUserId is
                        // assumed to be non-null here.
                        var renamedUserName = userWithDuplicateUsername.ManicTimeUser.Username +
                                              $"@{userWithDuplicateUsername.ManicTimeUser.SourceUserId}";

                        _logger.Debug($"  Renamed user username to '{renamedUserName}'");

                        //Create a user with duplicate user name, with Id of the old user account
                        var windowsUserWithDuplicateUsername = new WindowsUser(userWithDuplicateUsername.ManicTimeUser.Username,
                            userWithDuplicateUsername.ManicTimeUser.SourceUserId!);

                        _logger.Debug($"Getting or creating user with user name '{userWithDuplicateUsername.ManicTimeUser.Username}'");
                        // A Windows user with the original name and the same source id is got or
                        // created. Its references are moved onto the old account below, and then
                        // it is deleted.
                        var createdUser = await GetOrCreateUserAsync(windowsUserWithDuplicateUsername, cancellationToken);

                        // If an existing account is returned under a different name, the whole
                        // method returns at once, leaving the rest of this batch and any later
                        // batches unprocessed.
                        if (windowsUserWithDuplicateUsername.Username != createdUser.User.Username)
                        {
                            _logger.Warning($"Skipped creating user '{userWithDuplicateUsername.ManicTimeUser}', because failed to rename existing user.");
                            return;
                        }

                        // The old account keeps its id and emails but takes the renamed username,
                        // so the original name is free for the account created above.
                        var updateServerUser = new ServerUser(renamedUserName)
                        {
                            Id = userWithDuplicateUsername.ManicTimeUser.Id,
                            SourceEmail = userWithDuplicateUsername.ManicTimeUser.SourceEmail,
                            Email = userWithDuplicateUsername.ManicTimeUser.Email,
                        };

                        _logger.Debug($"Updating user '{renamedUserName}'");
                        _userDatabase.UpdateUser(updateServerUser);

                        _logger.Debug($"Updating user passwords for user(ID: '{createdUser.User.UserId}') to user(ID: '{userWithDuplicateUsername.ManicTimeUser.Id}')");

                        _userDatabase.UpdateUserPasswords(createdUser.User.UserId, userWithDuplicateUsername.ManicTimeUser.Id,
                            false);

                        _logger.Debug(
                            $"Updating user XRef for sourceId: '{userWithDuplicateUsername.ManicTimeUser.Id}' with user (IsWindowsUser: 'true', UserID: '{createdUser.User.UserId}')");

                        // The Windows source cross-reference is moved from the temporary account
                        // to the old account's id before the temporary account is deleted.
                        _userDatabase.UpdateUserXrefSourceIDType(
                            userWithDuplicateUsername.ManicTimeUser.Id,
                            (int)UserSourceIdType.Windows,
                            createdUser.User.UserId,//Move the references to the newly created user
                            true);

                        _logger.Debug(
                            $"Deleting user (IsWindowsUser: 'true', UserID: '{createdUser.User.UserId}')");

                        _userDatabase.DeleteUser(createdUser.User.UserId);
                        usersRenamed++;
                    }

                    // fixes #59702
                    _logger.Debug($"Checking if all users with duplicate user name '{duplicateUsername.Username}' have been renamed");
                    // If not every user with this name was renamed, the foreach stops. The outer
                    // loop still queries the database again.
                    if (usersRenamed != usersWithDuplicateUsername.Length)
                    {
                        _logger.Debug($"Done renaming users");
                        _logger.Error(
                            $"Failed to rename all users with same user name '{duplicateUsername.Username}'!");
                        break;
                    }
                    _logger.Debug($"Done renaming users");
                }

                // Fetch again in case if any rename operation was not finished and some duplicate usernames have left	
                duplicateUsernames = _userDatabase.GetDuplicateWindowsUsernames();

                _logger.Information($"Next batch of users to rename has '{duplicateUsernames.Length}' with duplicate usernames");
            }
        }
    
        /// <summary>
        /// Gives a new user the default profile from the settings (users.defaultProfile), when one is set.
        /// </summary>
        private Task ResolveProfileForNewUserAsync(ServerUser user, CancellationToken cancellationToken)
        {
            var defaultProfile = _globalAppSettings.GetSnapshot().Get<string>("users.defaultProfile");
            if (user.Configuration == null && defaultProfile != null)
            {
                user.Configuration = defaultProfile;
                _userDatabase.UpdateUser(user);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The accounts in which the user is impersonated.
        /// </summary>
        private ServerUser[] GetImpersonatedUsers(ServerUser user) =>
            _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.Impersonated, user.UserId.ToString()), CancellationToken.None)
                .GetAwaiter().GetResult();

        /// <summary>
        /// The user's entry under the directory's search root, found by its object GUID; null when there is none.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private ActiveDirectoryUserInformation LoadUserInformationFromActiveDirectory(string sourceUserId)
        {
            using var root = new DirectoryEntry(_globalAppSettings.ActiveDirectorySearchRoot);
            using var searcher = new DirectorySearcher(root, "(objectGUID=" + ToLdapFilterValue(Guid.Parse(sourceUserId)) + ")",
                ["givenName", "sn", "mail", "department", "manager", "userAccountControl"]);
            var result = searcher.FindOne();
            if (result == null)
                return null;

            string Get(string name) => result.Properties[name].Count > 0 ? result.Properties[name][0]?.ToString() : null;
            string managerSourceUserId = null, managerEmail = null;
            if (Get("manager") is { } managerDistinguishedName)
            {
                using var manager = new DirectoryEntry("LDAP://" + managerDistinguishedName);
                managerSourceUserId = manager.Guid.ToString();
                managerEmail = manager.Properties["mail"].Value?.ToString();
            }

            // Flag 2 of userAccountControl is ACCOUNTDISABLE.
            var isDisabled = (Convert.ToInt32(result.Properties["userAccountControl"][0]) & 2) != 0;
            return new ActiveDirectoryUserInformation(sourceUserId, Get("givenName"), Get("sn"), Get("mail"), Get("department"),
                managerSourceUserId, managerEmail, isDisabled);
        }

        private static string ToLdapFilterValue(Guid guid) => string.Concat(guid.ToByteArray().Select(b => "\\" + b.ToString("x2")));
    }
}
