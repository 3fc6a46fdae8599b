using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public const string ServiceName = "Server";

    /// <summary>
    /// The service control manager starts a service in the system folder; the server works from its
    /// own folder instead.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings)
    {
        if (!Environment.UserInteractive)
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
    }
}
