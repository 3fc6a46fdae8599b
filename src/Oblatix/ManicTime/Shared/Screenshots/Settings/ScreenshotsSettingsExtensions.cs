/*
 * Reads and writes the screenshots section of the global settings.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

public static class ScreenshotsSettingsExtensions
{
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>("screenshots") ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings) =>
        updater.Set("screenshots", screenshotsSettings);

    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Set("screenshots.enabled", enabled);
}
