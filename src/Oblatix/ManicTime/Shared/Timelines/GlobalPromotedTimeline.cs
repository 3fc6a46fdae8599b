namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// An archive timeline that everyone's promoted timelines show in.
/// </summary>
public class GlobalPromotedTimeline : Timeline
{
}
