/*
 * Works out which screenshots changed between two states. It keeps recent states in a cache keyed
 * by their timestamp, so a later request can fetch its baseline with TryGetState and pass it back
 * to GetUpdates.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotListUpdateStateService
{
    private readonly LruCache<string, ScreenshotListUpdateState> _stateByTimestamp = new(100, TimeSpan.FromMinutes(15));

    public (string CurrentTimestamp, ScreenshotListUpdateDiff[] Diffs) GetUpdates(
        ScreenshotListUpdateState? previousState,
        ScreenshotListUpdateState currentState)
    {
        // Evicts the baseline's own predecessor from the cache; the baseline itself stays.
        if (previousState?.PreviousTimestamp is not null)
        {
            _stateByTimestamp.Remove(previousState.PreviousTimestamp);
        }

        var diffs = GetDiff(previousState?.Data ?? new Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>(), currentState.Data);

        // With no changes, the baseline timestamp is returned and the current state is not cached,
        // so the caller keeps its old timestamp.
        if (diffs.Length == 0 && previousState != null)
        {
            return (previousState.Timestamp, diffs);
        }

        _stateByTimestamp.Add(currentState.Timestamp, currentState);

        return (currentState.Timestamp, diffs);
    }

    /// <summary>
    /// A key counts as changed only when a URL flips between null and non-null, for example a
    /// thumbnail appearing, or a screenshot vanishing, which yields null URLs. Two different
    /// non-null URLs are not reported.
    /// </summary>
    public static ScreenshotListUpdateDiff[] GetDiff(
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>? originalState,
        Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry> updatedState)
    {
        var list = new List<ScreenshotListUpdateDiff>();

        var allScreenshotKeys = updatedState.Keys.ToArray();
        if (originalState is not null)
        {
            allScreenshotKeys = allScreenshotKeys.Union(originalState.Keys).ToArray();
        }

        foreach (var screenshotKey in allScreenshotKeys)
        {
            var originalScreenshot = originalState?.GetValueOrDefault(screenshotKey);
            var updatedScreenshot = updatedState.GetValueOrDefault(screenshotKey);

            bool originalScreenshotExists = originalScreenshot?.ScreenshotFileUrl != null;
            bool originalThumbnailExists = originalScreenshot?.ThumbnailUrl != null;
            bool updatedScreenshotExists = updatedScreenshot?.ScreenshotFileUrl != null;
            bool updatedThumbnailExists = updatedScreenshot?.ThumbnailUrl != null;

            if (originalScreenshotExists != updatedScreenshotExists || originalThumbnailExists != updatedThumbnailExists)
            {
                // A key removed since the baseline takes its key from the original entry.
                list.Add(new ScreenshotListUpdateDiff(updatedScreenshot?.Key ?? originalScreenshot!.Key, updatedScreenshot?.ScreenshotFileUrl, updatedScreenshot?.ThumbnailUrl));
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// A null timestamp returns false without touching the cache.
    /// </summary>
    public bool TryGetState(string? timestamp, out ScreenshotListUpdateState? state)
    {
        state = null;
        return timestamp is not null && _stateByTimestamp.TryGetValue(timestamp, out state);
    }
}
