namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A user's timeline. A promoted timeline shows its data in a target archive timeline.
/// </summary>
public class Timeline
{
    public int Id { get; set; }
    public string TimelineKey { get; set; }
    public int OwnerId { get; set; }
    public string SchemaName { get; set; }
    public string TimelineName { get; set; }
    public string TimelineType { get; set; }
    public bool IsPromoted { get; set; }
    public int? TargetTimelineId { get; set; }
    public string TargetTimelineName { get; set; }
    public int? PromotedBy { get; set; }
    public int? PromotedId { get; set; }
    public DateTime? PromotedTime { get; set; }
}
