/*
 * One screenshot's key, its image path and the path its thumbnail would have.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

public record CaptureFile(ScreenshotKey Key, string FilePath, string ThumbnailFilePath);
