/*
 * Builds the current screenshot state for a document and time range. It loads the capture files in
 * ascending time order and checks, for each one, whether its thumbnail exists. The caller supplies
 * the functions that build the URLs.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotListUpdateStateReaderService
{
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;

    public ScreenshotListUpdateStateReaderService(ScreenshotCaptureFileService screenshotCaptureFileService)
    {
        _screenshotCaptureFileService = screenshotCaptureFileService;
    }

    public async Task<Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>> GetCurrentScreenshotStateAsync(ScreenshotDocument document, DateTimeOffset fromTime, DateTimeOffset toTime, Func<CaptureFile, string> createFullSizeUrl, Func<CaptureFile, string> createThumbnailUrl, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(ScreenshotListUpdateStateReaderService)}.{nameof(GetCurrentScreenshotStateAsync)}");

        // The user id must parse as an int. The offsets are dropped through DateTime, and the end
        // is pushed one millisecond past toTime.
        var screenshots = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(int.Parse(document.UserId), document.StorageId, fromTime.DateTime, toTime.DateTime.AddMilliseconds(1), CaptureFileOrder.TimeAscending, cancellationToken).ConfigureAwait(false);

        var currentState = new Dictionary<ScreenshotKey, ScreenshotListUpdateStateEntry>();
        foreach (var captureFile in screenshots)
        {
            // Runs one awaited existence check per capture file, in sequence.
            var thumbExists = await _screenshotCaptureFileService.ThumbnailExistsAsync(captureFile, cancellationToken).ConfigureAwait(false);
            // A missing thumbnail gets a null URL, which is what the diff compares. A repeated key
            // would make Add throw.
            currentState.Add(captureFile.Key, new ScreenshotListUpdateStateEntry(captureFile.Key, createFullSizeUrl(captureFile), thumbExists ? createThumbnailUrl(captureFile) : null));
        }

        return currentState;
    }
}
