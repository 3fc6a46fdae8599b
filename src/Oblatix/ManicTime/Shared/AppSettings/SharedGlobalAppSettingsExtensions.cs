/*
 * Named settings read from a snapshot, each with the value used when it is missing; folder
 * settings are resolved against the snapshot's directory.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SharedGlobalAppSettingsExtensions
{
    /// <summary>
    /// A missing dataDir gives Data, so with directory /srv/mt the result is /srv/mt/Data; an
    /// absolute dataDir replaces the directory in Path.Combine.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) =>
        settings.ResolvePath(settings.Get<string>("dataDir") ?? "Data");

    public static string LogsDir(this IGlobalAppSettingsSnapshot settings) =>
        settings.ResolvePath(settings.Get<string>("logsDir") ?? "Logs");

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DateTime?>("minActivityDate");

    /// <summary>
    /// "ManicTime" (the server's own users), "Windows" or "OpenIdConnect".
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>("authenticationType") ?? "ManicTime";

    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<bool>("multitenancy.enabled");
}
