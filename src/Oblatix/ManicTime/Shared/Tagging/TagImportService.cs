/*
 * Copies every tag row of a source timeline into a target timeline with SQL on the shared
 * database. In Replace mode it first deletes the target's rows that overlap any source row in
 * time. The returned task is already complete.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// Copies the tags of one timeline into another.
/// </summary>
public class TagImportService
{
    private readonly ServerDatabase _database;

    public TagImportService(ServerDatabase database)
    {
        _database = database;
    }

    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        if (mode == TagMode.Replace)
        {
            // Rows overlap only when the source starts before the target row ends and ends after
            // it starts. Target 9:00–10:00 and source 10:00–11:00 merely touch, so the target row
            // stays.
            _database.Execute("""
                DELETE FROM timeline_tags WHERE timeline_id = $target AND EXISTS (SELECT 1 FROM timeline_tags s
                    WHERE s.timeline_id = $source AND s.start_time < timeline_tags.end_time AND s.end_time > timeline_tags.start_time)
                """, ("$target", target.Id), ("$source", source.Id));
        }

        // In Add mode the rows go in beside the existing ones, so importing the same source twice
        // adds them twice.
        _database.Execute("""
            INSERT INTO timeline_tags (timeline_id, start_time, end_time, tags)
            SELECT $target, start_time, end_time, tags FROM timeline_tags WHERE timeline_id = $source
            """, ("$target", target.Id), ("$source", source.Id));
        return Task.CompletedTask;
    }
}
