using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// A null ThumbnailUrl means the screenshot has no thumbnail.
/// </summary>
public record ScreenshotListUpdateStateEntry(ScreenshotKey Key, string ScreenshotFileUrl, string ThumbnailUrl);
