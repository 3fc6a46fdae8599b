namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The timeline a tracker uploads.
/// </summary>
public class MasterTimeline : Timeline
{
}
