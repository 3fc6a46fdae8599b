/*
 * Prepares storage at start: it logs the storage provider name, creates the database tables, then
 * looks up the built-in admin account by its user type and key. When no stored user matches, it
 * either warns that a password is needed or saves a new admin with the hashed start password. The
 * injected dependencies are only read in StartAsync. It returns Completed on every path, because
 * nothing keeps running afterwards, and StopAsync has nothing to undo.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Prepares the storage at start: creates the tables and the built-in admin account when it is
/// missing, with the password given to the start.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    private readonly ServerDatabase _database;
    private readonly IUserDatabase _userDatabase;
    private readonly PasswordHasher _passwordHasher;
    private readonly ServerStartupArguments _arguments;

    public StorageConfigurationStartupService(ServerDatabase database, IUserDatabase userDatabase,
        PasswordHasher passwordHasher, ServerStartupArguments arguments)
    {
        _database = database;
        _userDatabase = userDatabase;
        _passwordHasher = passwordHasher;
        _arguments = arguments;
    }

    /// <summary>
    /// The storage provider; the only one there is stores in SQLite.
    /// </summary>
    public static string DefaultProviderName { get; set; }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        ApplicationLog.WriteInfo("Storage provider: " + DefaultProviderName);
        _database.CreateTables();

        var admin = ManicTimeUser.Admin;
        // The query keeps its defaults, so by its own rule users marked as deleted are not counted
        // but archived ones are. For Admin the type is "ManicTime" and the key is "admin".
        var existing = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(admin.UserType, admin.UserKey), cancellationToken);
        if (existing.Length == 0)
        {
            // An empty password counts as none. The admin is not created, and start goes on after
            // the warning.
            if (string.IsNullOrEmpty(_arguments.AdminPassword))
            {
                ConsoleWriter.Warning("The admin account is missing; start with --admin-password to create it.");
            }
            else
            {
                // The display name is "Administrator" and the e-mail is empty. The token, cookie
                // secret, lock secret and OIDC subject stay null.
                await _userDatabase.SaveAsync(ServerUser.CreateNew(admin.UserType, admin.UserKey, admin.Username, "Administrator", "",
                    _passwordHasher.HashPassword(_arguments.AdminPassword), null, null, null, 0, null), cancellationToken);
                ApplicationLog.WriteInfo("Created the admin account.");
            }
        }

        // Completed is returned even when the admin could not be created.
        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
