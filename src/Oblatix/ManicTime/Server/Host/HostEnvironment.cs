namespace Oblatix.ManicTime.Server.Host;

public static class HostEnvironment
{
    /// <summary>
    /// "WindowsService" when the service control manager runs the server, else "Console".
    /// </summary>
    public static string Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService" : "Console";
}
