namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Computer and image pairs for the upload service to store again.
/// </summary>
public record ScreenshotsDownloadResult(ScreenshotImage[] ImagesToUpload);
