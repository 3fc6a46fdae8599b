/*
 * Snapshot of screenshot URLs in a time range, keyed by a string timestamp that also names its
 * predecessor.
 */
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public record ScreenshotListUpdateState(
    Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> Data,
    string Timestamp,
    string? PreviousTimestamp,
    DateTimeOffset FromTime,
    DateTimeOffset ToTime)
{
    /// <summary>
    /// Starts a chain with a fresh GUID timestamp and no previous timestamp.
    /// </summary>
    public static ScreenshotListUpdateState Create(
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> newData,
        DateTimeOffset fromTime,
        DateTimeOffset toTime)
        => ScreenshotListUpdateStateHelper.CreateNew(newData, fromTime, toTime);
}
