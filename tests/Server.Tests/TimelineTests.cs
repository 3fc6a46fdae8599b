/*
 * Tests merging a timeline into its owner's server tag timeline through the controller service. A
 * merge copies the source tags in, drops the target tags they overlap, and removes the source
 * timeline together with its tags. Refused merges leave the source in place. Both tests seed rows
 * directly with AddTimeline and AddTag and sign in before calling the service, because the call
 * checks the caller's rights.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines;

namespace Server.Tests;

public class TimelineTests
{
    [Fact]
    public async Task Merge_ReplacesOverlappingTagsOfTheOwnersServerTagTimeline_DeletesSource()
    {
        using var host = TestHost.Create();
        var database = host.Get<ServerDatabase>();
        var target = AddTimeline(database, "tags-5", 5, ServerTagTimelineService.SchemaName);
        var source = AddTimeline(database, "source", 5, "Other");
        // Target tags run 9-10 and 10-12, and the source tag runs 11-13. Only 10-12 overlaps, and
        // it is dropped whole rather than trimmed to 10-11, so the expected list has two rows.
        AddTag(database, target, 9, 10, "kept");
        AddTag(database, target, 10, 12, "replaced");
        AddTag(database, source, 11, 13, "imported");
        host.SignIn("admin");

        await host.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("source", CancellationToken.None);

        Assert.Equal(["kept", "imported"], database.Query("SELECT tags FROM timeline_tags WHERE timeline_id = $id ORDER BY start_time",
            r => ServerDatabase.Get<string>(r, "tags"), ("$id", target)));
        Assert.Null(await host.Get<ITimelineService>().GetTimelineAsync("source", CancellationToken.None));
        Assert.Empty(database.Query("SELECT * FROM timeline_tags WHERE timeline_id = $id", r => 1, ("$id", source)));
    }

    [Fact]
    public async Task Merge_RefusesUnknownSource_OwnerWithoutServerTagTimeline_TheServerTagTimeline_CallerWithoutRight()
    {
        using var host = TestHost.Create();
        var database = host.Get<ServerDatabase>();
        AddTimeline(database, "tags-5", 5, ServerTagTimelineService.SchemaName);
        AddTimeline(database, "orphan", 6, "Other");
        var service = host.Get<MyTimelinesControllerService>();
        host.SignIn("admin");

        await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("unknown", CancellationToken.None));
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("orphan", CancellationToken.None));
        // The server tag timeline cannot itself be used as the source.
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("tags-5", CancellationToken.None));
        host.SignIn("alice");
        // For alice the orphan source fails with UnauthorizedAccessException rather than the
        // validation error above, so the rights check comes before the owner check.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MergeTimelineIntoServerTagTimelineAsync("orphan", CancellationToken.None));
        Assert.NotNull(await host.Get<ITimelineService>().GetTimelineAsync("orphan", CancellationToken.None));
    }

    /// <summary>
    /// The timeline name is set equal to the key. The inserted row id is returned as the timeline
    /// id that AddTag and the queries use.
    /// </summary>
    internal static int AddTimeline(ServerDatabase database, string key, int ownerId, string schemaName, string kind = null) =>
        (int)database.Insert("timelines", ("timeline_key", key), ("owner_id", ownerId), ("schema_name", schemaName), ("timeline_name", key), ("kind", kind));

    /// <summary>
    /// Times are whole hours on one fixed UTC day, so fromHour and toHour must be 0 to 23 or
    /// DateTime throws.
    /// </summary>
    internal static void AddTag(ServerDatabase database, int timelineId, int fromHour, int toHour, string tags) =>
        database.Insert("timeline_tags", ("timeline_id", timelineId), ("start_time", new DateTime(2026, 1, 1, fromHour, 0, 0, DateTimeKind.Utc)),
            ("end_time", new DateTime(2026, 1, 1, toHour, 0, 0, DateTimeKind.Utc)), ("tags", tags));
}
