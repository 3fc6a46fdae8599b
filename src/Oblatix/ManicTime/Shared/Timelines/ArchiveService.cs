using Oblatix.ManicTime.Shared.Tagging;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The archive timelines (global and user promoted ones) and the timelines promoted into them.
/// </summary>
public class ArchiveService
{
    private readonly TimelineService _timelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimeProvider _timeProvider;

    public ArchiveService(TimelineService timelineService, TagImportService tagImportService, TimeProvider timeProvider)
    {
        _timelineService = timelineService;
        _tagImportService = tagImportService;
        _timeProvider = timeProvider;
    }

    public Timeline[] GetArchiveTimelines() =>
        _timelineService.Timelines.Where(a => a is GlobalPromotedTimeline or UserPromotedTimeline).ToArray();

    public Timeline FindTimelineById(int timelineId) => GetArchiveTimelines().FirstOrDefault(a => a.Id == timelineId);

    /// <summary>
    /// Copies the timeline's tags into the archive timeline and stores the timeline as promoted into it.
    /// </summary>
    public async Task PromoteTimelineAsync(Timeline timeline, Timeline archiveTimeline)
    {
        await _tagImportService.ImportFromTimelineAsync(archiveTimeline, timeline, TagMode.Add, CancellationToken.None);
        timeline.IsPromoted = true;
        timeline.TargetTimelineId = archiveTimeline.Id;
        timeline.PromotedTime = _timeProvider.GetUtcNow().UtcDateTime;
        _timelineService.SavePromotion(timeline);
    }

    /// <summary>
    /// Takes the archive timeline out of the archive: the timelines promoted into it are handed back.
    /// </summary>
    public void DeleteTimeline(Timeline archiveTimeline) => _timelineService.HandBackPromotedTimelines(archiveTimeline.TimelineKey);
}
