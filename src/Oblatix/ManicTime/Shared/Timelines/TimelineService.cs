/*
 * Maps rows of the timelines table to Timeline objects, choosing the subclass from the kind
 * column. It offers reads by key, deletion, hand-back of promoted timelines and saving of
 * promotion fields. Work runs synchronously and is wrapped in finished tasks. Deleting runs three
 * statements in order: timelines promoted into the target are released, its tag rows are removed,
 * then the timeline row itself goes.
 */
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Timelines in the SQLite store; the kind column gives the timeline's class.
/// </summary>
public class TimelineService : ITimelineService
{
    private readonly ServerDatabase _database;

    public TimelineService(ServerDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Each access queries the table again, giving new objects ordered by id.
    /// </summary>
    public Timeline[] Timelines => _database.Query("SELECT * FROM timelines ORDER BY id", Read).ToArray();

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => Task.FromResult(Timelines);

    /// <summary>
    /// Null when no row has the key; SingleOrDefault throws if more than one row shares it.
    /// </summary>
    public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        Task.FromResult(_database.Query("SELECT * FROM timelines WHERE timeline_key = $key", Read, ("$key", timelineKey)).SingleOrDefault());

    public Task DeleteTimelineAsync(string timelineKey, string reason, string deletedBy = null, CancellationToken cancellationToken = default)
    {
        // Both this step and the tag deletion find the timeline's id through a subquery on its
        // key, so they must run before the timeline row is deleted. Afterwards the subquery would
        // match nothing.
        HandBackPromotedTimelines(timelineKey);
        _database.Execute("DELETE FROM timeline_tags WHERE timeline_id IN (SELECT id FROM timelines WHERE timeline_key = $key)", ("$key", timelineKey));
        // Logs only when a row was actually deleted. With key k, reason r and deletedBy x the
        // message is "Deleted timeline k (r, by x)."; with deletedBy null it is "Deleted timeline
        // k (r)."
        if (_database.Execute("DELETE FROM timelines WHERE timeline_key = $key", ("$key", timelineKey)) > 0)
            ApplicationLog.WriteInfo($"Deleted timeline {timelineKey} ({reason}{(deletedBy == null ? "" : ", by " + deletedBy)}).");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The timelines promoted into the timeline are no longer promoted.
    /// </summary>
    public void HandBackPromotedTimelines(string timelineKey) =>
        _database.Execute("""
            UPDATE timelines SET is_promoted = 0, target_timeline_id = NULL, target_timeline_name = NULL, promoted_time = NULL
            WHERE target_timeline_id IN (SELECT id FROM timelines WHERE timeline_key = $key)
            """, ("$key", timelineKey));

    /// <summary>
    /// Stores the timeline's promotion.
    /// </summary>
    public void SavePromotion(Timeline timeline) =>
        _database.Update("timelines", timeline.Id, ("timeline_type", timeline.TimelineType), ("is_promoted", timeline.IsPromoted),
            ("target_timeline_id", timeline.TargetTimelineId), ("target_timeline_name", timeline.TargetTimelineName),
            ("promoted_by", timeline.PromotedBy), ("promoted_id", timeline.PromotedId), ("promoted_time", timeline.PromotedTime));

    /// <summary>
    /// Builds one Timeline from the current row for both Timelines and GetTimelineAsync.
    /// </summary>
    private static Timeline Read(SqliteDataReader r)
    {
        // "Master", "GlobalPromoted" and "UserPromoted" pick their subclasses; any other kind,
        // including null, gives a plain Timeline.
        Timeline timeline = ServerDatabase.Get<string>(r, "kind") switch
        {
            "Master" => new MasterTimeline(),
            "GlobalPromoted" => new GlobalPromotedTimeline(),
            "UserPromoted" => new UserPromotedTimeline(),
            _ => new Timeline()
        };
        timeline.Id = ServerDatabase.Get<int>(r, "id");
        timeline.TimelineKey = ServerDatabase.Get<string>(r, "timeline_key");
        timeline.OwnerId = ServerDatabase.Get<int>(r, "owner_id");
        timeline.SchemaName = ServerDatabase.Get<string>(r, "schema_name");
        timeline.TimelineName = ServerDatabase.Get<string>(r, "timeline_name");
        timeline.TimelineType = ServerDatabase.Get<string>(r, "timeline_type");
        timeline.IsPromoted = ServerDatabase.Get<bool>(r, "is_promoted");
        timeline.TargetTimelineId = ServerDatabase.Get<int?>(r, "target_timeline_id");
        timeline.TargetTimelineName = ServerDatabase.Get<string>(r, "target_timeline_name");
        timeline.PromotedBy = ServerDatabase.Get<int?>(r, "promoted_by");
        timeline.PromotedId = ServerDatabase.Get<int?>(r, "promoted_id");
        timeline.PromotedTime = ServerDatabase.Get<DateTime?>(r, "promoted_time");
        return timeline;
    }
}
