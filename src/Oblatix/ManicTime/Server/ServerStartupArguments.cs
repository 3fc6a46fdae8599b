namespace Oblatix.ManicTime.Server;

/// <summary>
/// The start's arguments: [settings file] [--json] [--admin-password PASSWORD].
/// </summary>
public class ServerStartupArguments
{
    public string SettingsPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "settings.json");

    /// <summary>
    /// Console lines come out as JSON objects.
    /// </summary>
    public bool JsonConsoleOutput { get; set; }

    /// <summary>
    /// The password given to the built-in admin account when the start creates it.
    /// </summary>
    public string AdminPassword { get; set; }

    public static ServerStartupArguments Parse(IReadOnlyList<string> args)
    {
        var result = new ServerStartupArguments();
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == "--json")
                result.JsonConsoleOutput = true;
            else if (args[i] == "--admin-password" && i + 1 < args.Count)
                result.AdminPassword = args[++i];
            else
                result.SettingsPath = Path.GetFullPath(args[i]);
        }

        return result;
    }
}
