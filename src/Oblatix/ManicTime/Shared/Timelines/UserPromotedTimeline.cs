namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// An archive timeline that one user's promoted timelines show in.
/// </summary>
public class UserPromotedTimeline : Timeline
{
}
