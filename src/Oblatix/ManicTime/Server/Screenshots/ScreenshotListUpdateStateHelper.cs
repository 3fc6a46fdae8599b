using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public static class ScreenshotListUpdateStateHelper
{
    /// <summary>
    /// Keeps the time range of the existing state, takes its timestamp as the previous timestamp and
    /// assigns a new GUID timestamp.
    /// </summary>
    public static ScreenshotListUpdateState CreateFromExisting(
        this ScreenshotListUpdateState existingState,
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> newData)
        => existingState with { Data = newData, Timestamp = Guid.NewGuid().ToString(), PreviousTimestamp = existingState.Timestamp };

    public static ScreenshotListUpdateState CreateNew(
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> newData,
        DateTimeOffset fromTime,
        DateTimeOffset toTime)
        => new(newData, Guid.NewGuid().ToString(), null, fromTime, toTime);
}
