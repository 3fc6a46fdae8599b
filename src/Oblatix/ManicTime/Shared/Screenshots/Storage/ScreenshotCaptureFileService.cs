/*
 * Lists a user's screenshot files for one storage id and time range by parsing capture times out
 * of file names, and checks whether thumbnails exist; the folder comes from the current settings
 * snapshot and only local-disk storage is allowed.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>
/// Capture files on the local disk: {screenshot folder}/{user id}/{storage id}/{yyyyMMdd_HHmmss}.jpg,
/// each with an optional {yyyyMMdd_HHmmss}.thumbnail.jpg beside it. The screenshot folder is the
/// settings' one, else Screenshots in the data folder.
/// </summary>
public class ScreenshotCaptureFileService
{
    private const string TimeFormat = "yyyyMMdd_HHmmss";

    private readonly GlobalAppSettings _appSettings;

    public ScreenshotCaptureFileService(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public string ScreenshotsDir
    {
        get
        {
            // Any provider name other than LocalDisk, null included, throws here, and so does
            // every listing call, since each one reads this property.
            if (ScreenshotStorageConfigurationService.DefaultProviderName != "LocalDisk")
                throw new NotSupportedException("Screenshot storage " + ScreenshotStorageConfigurationService.DefaultProviderName + " is not supported.");
            var settings = _appSettings.GetSnapshot();
            // A fresh snapshot on each read means a changed screenshots folder takes effect on the
            // next call.
            return settings.GetScreenshotsSettings().Dir ?? Path.Combine(settings.DataDir(), "Screenshots");
        }
    }

    public Task<CaptureFile[]> GetScreenshotsInRangeAsync(int userId, string storageId, DateTime fromTime, DateTime toTime,
        CaptureFileOrder order, CancellationToken cancellationToken)
    {
        var dir = Path.Combine(ScreenshotsDir, userId.ToString(CultureInfo.InvariantCulture), storageId);
        // A missing folder gives an empty result instead of an exception.
        var files = !Directory.Exists(dir)
            ? []
            : Directory.EnumerateFiles(dir, "*.jpg")
                .Select(path => (Path: path, Name: Path.GetFileNameWithoutExtension(path)))
                .Where(a => a.Name.Length == TimeFormat.Length)
                .Select(a => DateTime.TryParseExact(a.Name, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                    ? new CaptureFile(new ScreenshotKey(storageId, time), a.Path, Path.Combine(dir, a.Name + ".thumbnail.jpg"))
                    : null)
                .Where(a => a != null && a.Key.Time >= fromTime && a.Key.Time < toTime);
        var ordered = order == CaptureFileOrder.TimeAscending ? files.OrderBy(a => a.Key.Time) : files.OrderByDescending(a => a.Key.Time);
        return Task.FromResult(ordered.ToArray());
    }

    public Task<bool> ThumbnailExistsAsync(CaptureFile captureFile, CancellationToken cancellationToken) =>
        Task.FromResult(File.Exists(captureFile.ThumbnailFilePath));
}
