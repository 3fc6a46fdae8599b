/*
 * Change to one screenshot's full-size and thumbnail URLs; null means absent.
 */
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public record ScreenshotListUpdateDiff(ScreenshotKey Key, string? ScreenshotFileUrl, string? ThumbnailUrl);
