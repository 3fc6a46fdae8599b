/*
 * Tests the main UserService operations against a test host: finding or creating users, saving
 * OIDC users, locking, the forgotten-password flow, deletion and the later cleanup of references,
 * primary teams, allowed operations, and renaming duplicate usernames. Web users come from
 * host.AddUser, and other user types are stored through IUserDatabase.SaveAsync. AddReferences
 * seeds per-user work times in app settings plus timeline, leave and annual leave rows. References
 * reads these back and asserts that all four sources still name the same users, and other test
 * classes reuse both helpers to check deletion and deactivation.
 */
using Microsoft.Extensions.Time.Testing;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Contract;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task GetOrCreate_CreatesOnce_MatchesTypeAndKey_SavesNewUsername_KeepsItWhenSourceHasNone_ArchivesPastLimit_RefusesUnknownOwnUser()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();

        // The first lookup creates the Windows user, which comes back with Existed false and
        // already archived in the default test host.
        var created = await users.GetOrCreateUserAsync(new WindowsUser("bob", "S-1-5-1"), None);
        // Users are matched by type and key, not by username. The same SID under robert resolves
        // to the created user and renames it, while a new SID creates carl.
        var again = await users.GetOrCreateUsersAsync([new WindowsUser("robert", "S-1-5-1"), new WindowsUser("carl", "S-1-5-2")], None);
        // A null username from the source keeps the stored robert, as the GetAsync below shows.
        await users.GetOrCreateUserAsync(new WindowsUser(null, "S-1-5-1"), None);

        Assert.False(created.Existed);
        Assert.True(created.User.Archived);
        Assert.Equal(created.User.Id, again[0].Id);
        Assert.Equal("robert", (await users.GetAsync(created.User.Id, None)).Username);
        Assert.NotEqual(created.User.Id, again[1].Id);
        // Unlike the Windows users above, an unknown ManicTimeUser is not created; the call throws
        // UserNotFoundException instead.
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(new ManicTimeUser("nobody"), None));
    }

    [Fact]
    public async Task SaveAsync_StoresNewOidcUser_UpdatesAndSavesTheExistingOne_FoundBySourceIdAndUsername()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();

        var stored = await users.SaveAsync(new ManicTimeUser("dora", "Dora") { OidcSubject = "sub-1" }, None);
        // With the same username and OIDC subject, the second save updates the stored row, so both
        // results share an id and the name becomes Dora Dee.
        var updated = await users.SaveAsync(new ManicTimeUser("dora", "Dora Dee") { OidcSubject = "sub-1" }, None);
        var created = await users.CreateUserAsync(new WindowsUser("eve", "S-1-5-9"), None);

        Assert.Equal(stored.Id, updated.Id);
        Assert.Equal("Dora Dee", (await users.GetAsync(stored.Id, None)).Name);
        // The source built by CreateUserSource from the name resolves to the stored OIDC user.
        Assert.Equal(stored.Id, (await users.GetAsync(users.CreateUserSource("Dora"), None)).Id);
        Assert.Equal(created.Id, (await users.GetAsync("eve", None)).Id);
    }

    [Fact]
    public async Task LockUser_RefusesAdminAndUnknownUser_LocksAndUnlocks()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();
        host.AddUser("alice");

        // The admin account is refused, and an unknown user throws instead of returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.LockUserAsync(ManicTimeUser.Admin, None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.LockUserAsync(new ManicTimeUser("nobody"), None));
        // Looking up Alice finds alice, so this username match ignores case.
        var locked = await users.LockUserAsync(new ManicTimeUser("Alice"), None);
        var unlocked = await users.UnlockUserAsync(new ManicTimeUser("alice"), None);

        Assert.True(locked.Locked);
        Assert.False(unlocked.Locked);
        Assert.False((await users.GetAsync(ManicTimeUser.Admin, None)).Locked);
    }

    [Fact]
    public async Task ForgottenPassword_StoresEncryptedSecret_ResetsWithMatchingSecret_ExpiresAfterADay()
    {
        // A fake clock makes reset ages exact: reset dates are set relative to this moment, and
        // the host receives the same provider.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero));
        using var host = TestHost.Create(timeProvider: time);
        var users = host.Get<UserService>();
        host.AddUser("alice");
        host.AddUser("bob");
        var locked = host.AddUser("locked");
        // A user with a LockSecret is refused a forgotten-password request, and the call returns
        // null.
        await host.Get<IUserDatabase>().SaveAsync(locked with { LockSecret = "x" }, None);
        // Builds a request that carries the secret and a reset date hoursAgo hours before the fake
        // current time.
        ManicTimeUser Forget(string name, string secret, int hoursAgo) =>
            new(name, PasswordResetSecret: secret) { PasswordResetDate = time.GetUtcNow().UtcDateTime.AddHours(-hoursAgo) };

        // A request without a secret raises ArgumentException rather than returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => users.ForgetPasswordAsync(new ManicTimeUser("alice"), None));
        Assert.Null(await users.ForgetPasswordAsync(Forget("nobody", "s", 0), None));
        Assert.Null(await users.ForgetPasswordAsync(Forget("locked", "s", 0), None));
        var forgotten = await users.ForgetPasswordAsync(Forget("alice", "secret-1", 1), None);
        await users.ForgetPasswordAsync(Forget("bob", "secret-2", 25), None);
        // The last argument is the reset secret. A wrong one yields null and keeps the stored
        // secret, so the next call can still succeed with secret-1.
        var wrong = await users.ResetPasswordAsync(new ManicTimeUser("alice", null, "new-password", "token", "cookie", null, "wrong"), None);
        var reset = await users.ResetPasswordAsync(new ManicTimeUser("alice", null, "new-password", "token", "cookie", null, "secret-1"), None);
        // A new request, 23 hours old. Together with bob's 25-hour request it brackets the one-day
        // expiry: the cleanup keeps this one and clears bob's.
        await users.ForgetPasswordAsync(Forget("alice", "secret-3", 23), None);
        await users.RemoveAllExpiredPasswordResetsAsync(None);

        // The stored secret differs from the plain text, and decrypting it with TripleDesCipher
        // gives secret-1 back.
        Assert.NotEqual("secret-1", forgotten.PasswordResetSecret);
        Assert.Equal("secret-1", TripleDesCipher.Decrypt(forgotten.PasswordResetSecret));
        Assert.Null(wrong);
        // The new password is stored as a hash that PasswordHasher verifies. Token and cookie
        // secret are stored encrypted, and the used reset secret is cleared.
        Assert.True(host.Get<PasswordHasher>().VerifyPassword(reset.Password, "new-password"));
        Assert.Equal("token", TripleDesCipher.Decrypt(reset.Token));
        Assert.Equal("cookie", TripleDesCipher.Decrypt(reset.CookieSecret));
        Assert.Null(reset.PasswordResetSecret);
        Assert.NotNull((await users.GetAsync("alice", None)).PasswordResetSecret);
        Assert.Null((await users.GetAsync("bob", None)).PasswordResetSecret);
    }

    [Fact]
    public async Task DeleteAsync_DeletesUserAndImpersonatedUsers_QueuesIds_RevokesScopes_UnknownIdDoesNothing()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();
        var database = host.Get<IUserDatabase>();
        var alice = host.AddUser("alice");
        // An impersonated user whose key is alice's id as text; deleting alice deletes this user
        // as well.
        var impersonated = await database.SaveAsync(ServerUser.CreateNew(UserTypes.Impersonated, alice.Id.ToString(), "alice (admin)", null, null, null, null, null, null, 0, null), None);
        var scopes = host.Get<IUserContextScopeFactory>();
        // The scope held for alice before deletion. Afterwards a different instance comes back, so
        // deletion replaced it.
        var scopeBefore = scopes.GetUserContextScopesForRevoke(alice.Id).Single();

        // An id that does not exist queues nothing and does not throw.
        await users.DeleteAsync(12345, None);
        var queuedAfterUnknown = database.GetUserIdsToBeDeleted();
        await users.DeleteAsync(alice.Id, None);

        Assert.Empty(queuedAfterUnknown);
        Assert.Null(await users.GetAsync(alice.Id, None));
        Assert.Null(await users.GetAsync(impersonated.Id, None));
        // Both ids are queued for the later reference cleanup, and Order makes the check
        // independent of queue order.
        Assert.Equal([alice.Id, impersonated.Id], database.GetUserIdsToBeDeleted().Order());
        Assert.NotSame(scopeBefore, scopes.GetUserContextScopesForRevoke(alice.Id).Single());
    }

    [Fact]
    public async Task Delete_MarksDeleted_RemovesWorkTimesTimelinesLeavesAndTeams_RemoveAllDeletedUserReferencesRemovesLeavesAndTeams()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();
        var alice = host.AddUser("alice");
        var bob = host.AddUser("bob");
        var carl = host.AddUser("carl");
        AddReferences(host, alice, bob, carl);
        var team = PrimaryTeamTests.AddTeam(host.Get<ServerDatabase>(), "Sales", (alice.Id, null), (bob.Id, null), (carl.Id, null));

        // Unlike DeleteAsync, this only marks the user deleted. It removes the user's work times,
        // timelines, leaves and annual leaves at once, as the following References check shows.
        await users.Delete(alice.Id, None);
        var afterDelete = References(host);
        // Bob is marked deleted directly in the database, bypassing the service, so his references
        // remain until the cleanup below.
        await host.Get<IUserDatabase>().SaveAsync(bob.Delete(), None);
        // After the cleanup, only carl is left in leaves and in the team.
        await users.RemoveAllDeletedUserReferences(None);

        // Users marked as deleted stay hidden unless IncludeMarkedAsDeleted is set.
        var all = await host.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None);
        Assert.True(all.Single(a => a.Id == alice.Id).Deleted);
        Assert.Equal([bob.Id, carl.Id], afterDelete);
        Assert.Equal([carl.Id], host.Get<ServerDatabase>().Query("SELECT user_id FROM leaves", r => ServerDatabase.Get<int>(r, "user_id")));
        Assert.Equal([carl.Id], host.Get<Oblatix.ManicTime.Shared.Teams.TeamDatabase>().Teams.Single(a => a.Id == team).Members.Select(a => a.UserId));
    }

    [Fact]
    public async Task SetPrimaryTeam_SetsTeamOfUser_ClearsWithNull_RefusesOtherTeamAndUnknownUser()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();
        var alice = host.AddUser("alice");
        // Alice is a member of sales only, and support has no members.
        var sales = PrimaryTeamTests.AddTeam(host.Get<ServerDatabase>(), "Sales", (alice.Id, null));
        var support = PrimaryTeamTests.AddTeam(host.Get<ServerDatabase>(), "Support");

        // The returned user carries both the team id and the loaded team, whose name is checked
        // below.
        var set = await users.SetPrimaryTeamAsync(alice.Id, sales);
        var cleared = await users.SetPrimaryTeamAsync(alice.Id, null);

        Assert.Equal(sales, set.PrimaryTeamId);
        Assert.Equal("Sales", set.PrimaryTeam.Name);
        Assert.Null(cleared.PrimaryTeamId);
        // Both a team the user does not belong to and an unknown user id raise
        // ValidationException.
        await Assert.ThrowsAsync<ValidationException>(() => users.SetPrimaryTeamAsync(alice.Id, support));
        await Assert.ThrowsAsync<ValidationException>(() => users.SetPrimaryTeamAsync(999, sales));
    }

    [Fact]
    public async Task AllowedOperations_FollowAuthenticationTypeCurrentUserAndLicenceLimit()
    {
        using var host = TestHost.Create();
        // A second host with Windows authentication and its own licence setting, whose answers are
        // compared with the default host's.
        using var trial = TestHost.Create("""{ "authenticationType": "Windows", "clientSettings": { "licensing": { "license": "su=0" } } }""");
        var admin = await host.Get<UserService>().GetAsync(ManicTimeUser.Admin, None);
        var alice = host.AddUser("alice");
        // A copy with a made-up id 99, archived and locked. It is never saved, so only its state
        // is judged.
        var archived = alice with { Id = 99, Archived = true, Locked = true };
        var trialAlice = trial.AddUser("alice");

        // Here alice is the current user. Both she and the admin get only ResetPassword and
        // ChangeEmail, while the archived copy may also be deleted and unlocked.
        var operations = await host.Get<UserService>().CalculateUsersAllowedOperationsAsync([admin, alice, archived], alice.Id, None);
        // The trial host judges with the first host's admin id as the current user. There
        // ResetPassword and ChangeEmail drop out, and the archived copy may also be unarchived.
        var trialOperations = await trial.Get<UserService>().GetAllowedOperationsAsync([trialAlice, archived], admin.Id, None);

        Assert.Equal([ServerUserOperationType.ResetPassword, ServerUserOperationType.ChangeEmail], Types(operations[admin.Id]));
        Assert.Equal([ServerUserOperationType.ResetPassword, ServerUserOperationType.ChangeEmail], Types(operations[alice.Id]));
        Assert.Equal([ServerUserOperationType.Delete, ServerUserOperationType.Unlock, ServerUserOperationType.ResetPassword, ServerUserOperationType.ChangeEmail], Types(operations[99]));
        Assert.Equal([ServerUserOperationType.Delete, ServerUserOperationType.Lock], Types(trialOperations[trialAlice.Id]));
        Assert.Equal([ServerUserOperationType.Delete, ServerUserOperationType.Unlock, ServerUserOperationType.Unarchive], Types(trialOperations[99]));
    }

    [Fact]
    public async Task RenameDuplicateUsernames_RenamesAllButOneWindowsUserSharingTheName()
    {
        using var host = TestHost.Create();
        var database = host.Get<IUserDatabase>();
        // Three Windows users share dup. A web user with the same name is added afterwards to show
        // that other user types are left alone.
        foreach (var key in new[] { "S-1", "S-2", "S-3" })
            await database.SaveAsync(ServerUser.CreateNew(UserTypes.Windows, key, "dup", null, null, null, null, null, null, 0, null), None);
        await database.SaveAsync(ServerUser.CreateNew(UserTypes.Web, "dup", "dup", null, null, null, null, null, null, 0, null), None);

        await host.Get<UserService>().RenameDuplicateUsernames(None);

        var all = await database.GetAllUsersAsync(None);
        // One Windows user keeps dup next to the web user, and the others become dup_old and then
        // dup_old1. Sorting puts dup_old before dup_old1.
        Assert.Equal(["dup", "dup", "dup_old", "dup_old1"], all.Where(a => a.Username.StartsWith("dup")).Select(a => a.Username).Order());
        // The user saved first, with key S-1, is the one that keeps the name.
        Assert.Equal("dup", all.Single(a => a.UserKey == "S-1").Username);
    }

    internal static void AddReferences(TestHost host, params ServerUser[] users)
    {
        var database = host.Get<ServerDatabase>();
        var workTimes = new JArray();
        foreach (var user in users)
        {
            // userKey is User- plus the id, which References parses back; hours is always 7.
            workTimes.Add(new JObject { ["userKey"] = "User-" + user.Id, ["hours"] = 7 });
            TimelineTests.AddTimeline(database, "timeline-" + user.Id, user.Id, "Other");
            database.Insert("leaves", ("user_id", user.Id));
            database.Insert("annual_leaves", ("user_id", user.Id));
        }

        // Blocks on the async updater and its commit so that this helper stays synchronous.
        using var updater = host.AppSettings.GetUpdaterAsync().GetAwaiter().GetResult();
        updater.Set("workTime.customWorkTimes", workTimes);
        updater.CommitAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The ids of the users that still have work times, timelines, leaves and annual leaves.
    /// </summary>
    internal static int[] References(TestHost host)
    {
        var database = host.Get<ServerDatabase>();
        // Drops the five-character User- prefix before parsing, so User-12 gives 12.
        var workTimes = host.AppSettings.GetSnapshot().Get<JArray>("workTime.customWorkTimes").Select(a => int.Parse(((string)a["userKey"])[5..]));
        // One owner can hold several timelines, such as archives, which is why Distinct is applied
        // below.
        var timelines = database.Query("SELECT owner_id AS id FROM timelines", r => ServerDatabase.Get<int>(r, "id"));
        var leaves = database.Query("SELECT user_id AS id FROM leaves", r => ServerDatabase.Get<int>(r, "id"));
        var annualLeaves = database.Query("SELECT user_id AS id FROM annual_leaves", r => ServerDatabase.Get<int>(r, "id"));
        // All four sources must name the same users, so a partial cleanup fails inside this helper
        // rather than in the caller.
        Assert.Equal(workTimes.Order(), timelines.Distinct().Order());
        Assert.Equal(leaves.Order(), annualLeaves.Order());
        Assert.Equal(workTimes.Order(), leaves.Order());
        return workTimes.Order().ToArray();
    }

    /// <summary>
    /// Sorts by the enum's underlying value, so the expected arrays follow that order, not the
    /// order the service returns.
    /// </summary>
    private static ServerUserOperationType[] Types(IReadOnlySet<ServerUserOperation> operations) =>
        operations.Select(a => a.Type).Order().ToArray();
}
