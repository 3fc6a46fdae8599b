/*
 * Tests the removal of data left behind by deleted users, and the renaming of Windows users whose
 * usernames clash. Deleting a user only queues its id. RemoveAllDeletedUserReferencesAsync later
 * removes the queued users' computers and documents and empties the queue, while a failure leaves
 * the queue as it was. AddData seeds a computer, a screenshot list and one document per
 * DocumentSets entry for a user, and Data snapshots all those rows so that before and after states
 * can be compared.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// The cleanup of deleted users across user scopes, and the rename of duplicate Windows usernames.
/// </summary>
public class UserCleanupTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// AddData writes one document with content {} into each of these seven sets, alongside the
    /// screenshot list.
    /// </summary>
    private static readonly string[] DocumentSets =
        ["categoryAssignments", "categories", "productivityRules", "productiveBitSuggestions", "developmentThemes", "riskProfiles", "toDoLists"];

    [Fact]
    public async Task RemoveAllDeletedUserReferences_RemovesQueuedUsersComputersAndDocuments_ResetsIndicator()
    {
        using var host = TestHost.Create();
        var alice = host.AddUser("alice");
        var bob = host.AddUser("bob");
        foreach (var user in new[] { alice, bob })
            AddData(host, user.Id, """["20260101_100000.jpg","20260101_110000.jpg"]""");
        await host.Get<UserService>().DeleteAsync(alice.Id, None);
        // This snapshot is taken after DeleteAsync and still holds alice's rows, as the assert
        // below shows, so deletion alone leaves them for the cleanup.
        var before = Data(host);

        await host.Get<UserService>().RemoveAllDeletedUserReferencesAsync(None);

        Assert.Equal(before.Where(a => a.UserId == bob.Id), Data(host));
        Assert.Contains(before, a => a.UserId == alice.Id);
        Assert.Empty(host.Get<IUserDatabase>().GetUserIdsToBeDeleted());
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferences_AfterAFailure_KeepsTheQueuedIds()
    {
        using var host = TestHost.Create();
        var alice = host.AddUser("alice");
        // The screenshot list is not valid JSON, and the cleanup is expected to throw on it; the
        // queued id must survive that failure.
        AddData(host, alice.Id, "not json");
        await host.Get<UserService>().DeleteAsync(alice.Id, None);

        await Assert.ThrowsAnyAsync<Exception>(() => host.Get<UserService>().RemoveAllDeletedUserReferencesAsync(None));

        Assert.Equal([alice.Id], host.Get<IUserDatabase>().GetUserIdsToBeDeleted());
    }

    [Fact]
    public async Task RenameDuplicateUsernamesAsync_RenamesToNameAtSourceId_MovesPasswordAndSourceKey_DeletesTemporaryAccount()
    {
        using var host = TestHost.Create();
        var database = host.Get<IUserDatabase>();
        var first = await AddWindowsUser(database, "dup", "S-1", "guid-1", "hash-1");
        // These usernames differ only in case and still count as duplicates. Each user becomes
        // username@SourceUserId, its UserKey becomes the source id, and the renamed user's
        // password is cleared.
        var second = await AddWindowsUser(database, "DUP", "S-2", "guid-2", "hash-2");

        await host.Get<UserService>().RenameDuplicateUsernamesAsync(None);

        var all = await database.GetAllUsersAsync(None);
        Assert.Equal(["admin", "dup@guid-1", "DUP@guid-2"], all.Select(a => a.Username));
        var renamed = all.Single(a => a.Id == first.Id);
        Assert.Equal((UserTypes.Windows, "guid-1", "dup@example.com", true), (renamed.UserType, renamed.UserKey, renamed.Email, renamed.IsWindowsUser));
        Assert.Null(renamed.Password);
        Assert.Equal("guid-2", all.Single(a => a.Id == second.Id).UserKey);
        Assert.Empty(database.GetDuplicateWindowsUsernames());
    }

    /// <summary>
    /// SaveAsync returns the stored user, whose Id the test matches later. The email is built from
    /// the username, so each user gets its own address.
    /// </summary>
    private static Task<ServerUser> AddWindowsUser(IUserDatabase database, string username, string key, string sourceUserId, string password) =>
        database.SaveAsync(ServerUser.CreateNew(UserTypes.Windows, key, username, username, username + "@example.com", password, null, null, null, 0, null)
            with { SourceUserId = sourceUserId, SourceEmail = username + "@example.com" }, None);

    private static void AddData(TestHost host, int userId, string screenshotList)
    {
        var database = host.Get<ServerDatabase>();
        database.Insert("computers", ("user_id", userId), ("name", "pc"));
        database.Insert("documents", ("set_name", "desktopScreenshotLists"), ("document_key", "pc"), ("user_id", userId), ("content", screenshotList),
            ("updated_utc_time", DateTime.UtcNow));
        foreach (var set in DocumentSets)
            database.Insert("documents", ("set_name", set), ("document_key", "d"), ("user_id", userId), ("content", "{}"), ("updated_utc_time", DateTime.UtcNow));
    }

    private static (int UserId, string Kind)[] Data(TestHost host)
    {
        var database = host.Get<ServerDatabase>();
        // Each row pairs a user id with a text such as computer pc or categories {}. ORDER BY 1, 2
        // sorts by id and then by text, so two snapshots compare element by element.
        return database.Query("SELECT user_id, 'computer ' || name AS kind FROM computers UNION ALL SELECT user_id, set_name || ' ' || content FROM documents ORDER BY 1, 2",
            r => (ServerDatabase.Get<int>(r, "user_id"), ServerDatabase.Get<string>(r, "kind"))).ToArray();
    }
}
