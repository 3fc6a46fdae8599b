using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

/// <summary>
/// Each user's server tag timeline: the user's timeline of the server tag schema.
/// </summary>
public class ServerTagTimelineService
{
    public const string SchemaName = "ServerTags";

    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await _timelineService.GetTimelinesAsync(cancellationToken)).FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}
