namespace Oblatix.ManicTime.Shared.Screenshots.Storage;

/// <summary>
/// The screenshots one user's tracker stored under one storage id.
/// </summary>
public record ScreenshotDocument(string UserId, string StorageId);
