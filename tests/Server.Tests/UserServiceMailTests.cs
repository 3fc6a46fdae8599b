/*
 * Tests UserService operations that send mail or change a user's state: hard password reset,
 * e-mail change, deactivation, and the single-operation permission check. The mail tests start an
 * in-process SMTP server on a random loopback port and pass that port in the host settings, so
 * every message sent can be counted. Results are checked through the service, through user_history
 * rows formatted by History, and through timeline tags read by Tags.
 */
using System.Net;
using netDumbster.smtp;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// UserService.2's jobs: hard password reset, e-mail change, deactivation, allowed operations.
/// </summary>
public class UserServiceMailTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task ResetPasswordHard_UnlocksWebUser_MailsIt_RecordsAction_LeavesOtherTypesAlone()
    {
        using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        // In a $$ raw string, single braces are literal JSON and double braces interpolate the
        // server's port.
        using var host = TestHost.Create($$"""{ "mail": { "smtpHost": "127.0.0.1", "smtpPort": {{smtp.Configuration.Port}} } }""");
        var users = host.Get<UserService>();
        var alice = host.AddUser("alice");
        // The user is locked first so that the assert below shows the hard reset also unlocks it.
        host.Get<IUserDatabase>().LockUser(alice.Id);
        // This Windows user has a null name and is found by username. Only one mail arrives in
        // total, so resetting this user sends none.
        await host.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew(UserTypes.Windows, "S-1", "winnie", null, "w@example.com", null, null, null, null, 0, null), None);

        var reset = await users.ResetPasswordHardAsync(new ManicTimeUser("alice"), None);
        // An unknown username yields null rather than an exception.
        var unknown = await users.ResetPasswordHardAsync(new ManicTimeUser("nobody"), None);
        var windows = await users.ResetPasswordHardAsync(new ManicTimeUser("winnie"), None);

        Assert.False((await users.GetAsync(alice.Id, None)).Locked);
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("alice@example.com", mail.ToAddresses.Single().Address);
        Assert.Equal("Your password has been reset", mail.Subject);
        // History prints action type, performed by and action, and here alice is recorded as
        // performed by.
        Assert.Equal(["ResetPassword alice Password of user alice was reset"], History(host, alice.Id));
        Assert.Null(unknown);
        Assert.Equal(UserTypes.Windows, windows.UserType);
    }

    [Fact]
    public async Task ChangeUserEmail_StoresAddress_ClearsMailError_MailsOldRealAddress_RecordsAction()
    {
        using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        using var host = TestHost.Create($$"""{ "mail": { "smtpHost": "127.0.0.1", "smtpPort": {{smtp.Configuration.Port}} } }""");
        var users = host.Get<UserService>();
        var alice = host.AddUser("alice");
        var placeholder = host.AddUser("pat");
        // The address lies in the .invalid domain. The single mail asserted below shows that no
        // notice goes to this address when it changes.
        await host.Get<IUserDatabase>().SaveAsync(placeholder with { Email = "pat@placeholder.invalid" }, None);

        await users.SetMailErrorAsync(alice.Id, "mailbox full", None);
        var errorSet = (await users.GetAsync(alice.Id, None)).MailError;
        await users.ChangeUserEmailAsync(alice.Id, "alice@new.example", None);
        await users.ChangeUserEmailAsync(placeholder.Id, "pat@new.example", None);

        var changed = await users.GetAsync(alice.Id, None);
        Assert.Equal("mailbox full", errorSet);
        Assert.Equal("alice@new.example", changed.Email);
        Assert.Null(changed.MailError);
        Assert.Equal("pat@new.example", (await users.GetAsync(placeholder.Id, None)).Email);
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("alice@example.com", mail.ToAddresses.Single().Address);
        // The double space means performed_by is null or empty for this action, because
        // interpolating null yields empty text.
        Assert.Equal(["UserUpdated  User alice was edited"], History(host, alice.Id));
    }

    [Fact]
    public async Task Deactivate_LocksUser_PromotesTimelinesIntoArchivesByTheRules_DeletesTimelinesReferencesAndLinks_FailsForUnknownUser()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();
        var database = host.Get<ServerDatabase>();
        var alice = host.AddUser("alice");
        var bob = host.AddUser("bob");
        UserServiceTests.AddReferences(host, alice, bob);
        // Both archives are owned by bob and are told apart only by kind: GlobalPromoted and
        // UserPromoted.
        var global = TimelineTests.AddTimeline(database, "global", bob.Id, "Archive", "GlobalPromoted");
        var archive = TimelineTests.AddTimeline(database, "user-archive", bob.Id, "Archive", "UserPromoted");
        TimelineTests.AddTag(database, TimelineTests.AddTimeline(database, "alice-computer", alice.Id, "Computer"), 8, 9, "work");
        // This timeline has the Master kind. Its meeting tag ends up only in the UserPromoted
        // archive, while the plain computer timeline's work tag goes into both archives.
        TimelineTests.AddTag(database, TimelineTests.AddTimeline(database, "alice-master", alice.Id, "Computer", "Master"), 9, 10, "meeting");
        database.Insert("user_links", ("user_id", alice.Id), ("link", "a"));
        database.Insert("user_links", ("user_id", bob.Id), ("link", "b"));

        var result = await users.DeactivateAsync(alice, None);

        Assert.Same(alice, result);
        Assert.True((await users.GetAsync(alice.Id, None)).Locked);
        Assert.Equal(["work"], Tags(database, global));
        Assert.Equal(["meeting", "work"], Tags(database, archive));
        Assert.Equal([bob.Id], UserServiceTests.References(host));
        Assert.DoesNotContain(host.Get<ITimelineService>().Timelines, a => a.OwnerId == alice.Id);
        // Three timelines remain: bob's timeline from AddReferences and the two archives. All
        // three of alice's timelines are gone.
        Assert.Equal(3, host.Get<ITimelineService>().Timelines.Length);
        Assert.Equal([bob.Id], database.Query("SELECT user_id FROM user_links", r => ServerDatabase.Get<int>(r, "user_id")));
        // This user is built with CreateNew and never saved, so deactivation cannot find it and
        // throws.
        var unknown = ServerUser.CreateNew(UserTypes.Windows, "S-9", "ghost", null, null, null, null, null, null, 0, null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.DeactivateAsync(unknown, None));
    }

    [Fact]
    public async Task CheckAllowedOperations_AnswersForOneOperation_LogsRefusal()
    {
        using var host = TestHost.Create();
        var users = host.Get<UserService>();
        var alice = host.AddUser("alice");
        var bob = host.AddUser("bob");

        var allowed = await users.CheckAllowedOperationsAsync(bob, alice.Id, new ServerUserOperation(ServerUserOperationType.Lock));
        var refused = await users.CheckAllowedOperationsAsync(alice, alice.Id, new ServerUserOperation(ServerUserOperationType.Delete));

        Assert.True(allowed);
        Assert.False(refused);
        // The refusal is written to the host log with the user id and the operation type.
        Assert.Contains($"Blocked access for user id {alice.Id}, since the operation type Delete is not permitted", host.Log);
    }

    private static string[] History(TestHost host, int userId) =>
        host.Get<ServerDatabase>().Query("SELECT * FROM user_history WHERE user_id = $id",
            r => $"{ServerDatabase.Get<string>(r, "action_type")} {ServerDatabase.Get<string>(r, "performed_by")} {ServerDatabase.Get<string>(r, "action")}",
            ("$id", userId)).ToArray();

    private static string[] Tags(ServerDatabase database, int timelineId) =>
        database.Query("SELECT tags FROM timeline_tags WHERE timeline_id = $id ORDER BY tags", r => ServerDatabase.Get<string>(r, "tags"), ("$id", timelineId)).ToArray();
}
