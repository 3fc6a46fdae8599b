namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Timeline[] Timelines { get; }

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes the timeline and its tags, and hands back the timelines promoted into it; the reason and
    /// who deleted it are logged.
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, string deletedBy = null, CancellationToken cancellationToken = default);
}
