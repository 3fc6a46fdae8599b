/*
 * Deletes the computer rows of the user in the current UserContext, or checks whether any exist,
 * through the shared SQLite database.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// Removes the computers (the trackers' devices) that the scope's user holds.
/// </summary>
public class ComputerRemover
{
    private readonly UserContext _userContext;
    private readonly ServerDatabase _database;

    public ComputerRemover(UserContext userContext, ServerDatabase database)
    {
        _userContext = userContext;
        _database = database;
    }

    public Task RemoveReferencesAsync(CancellationToken cancellationToken)
    {
        // The delete runs synchronously, so the work is already done when the completed task
        // returns.
        _database.Execute("DELETE FROM computers WHERE user_id = $user", ("$user", _userContext.UserId));
        return Task.CompletedTask;
    }

    public bool ReferencesExist() =>
        _database.Query("SELECT 1 FROM computers WHERE user_id = $user LIMIT 1", _ => true, ("$user", _userContext.UserId)).Count > 0;
}
