namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// Where screenshots are kept; "LocalDisk" keeps them as files under the screenshot folder.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
