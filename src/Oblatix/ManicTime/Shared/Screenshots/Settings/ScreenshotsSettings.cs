namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// A null Dir means the default folder in the data folder; a null KeepDays keeps screenshots.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, int? SizeLimitValue, int? KeepDays, bool IsDaysLimitEnabled);
