using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Serves the web client's static files from the wwwroot folder beside the program, when there is one.
/// </summary>
public static class FileServer
{
    public static string RootPath { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings) =>
        RootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot");
}
