/*
 * Identifies a screenshot by storage id and capture time.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

public record ScreenshotKey(string StorageId, DateTime Time);
