using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leaves of absence in the SQLite store.
/// </summary>
public class LeaveService
{
    private readonly ServerDatabase _database;

    public LeaveService(ServerDatabase database)
    {
        _database = database;
    }

    public LeaveUser[] LeaveUsers =>
        _database.Query("SELECT DISTINCT user_id FROM leaves", r => new LeaveUser(ServerDatabase.Get<int>(r, "user_id"))).ToArray();

    /// <summary>
    /// Removes the user's leaves.
    /// </summary>
    public Task RemoveReferencesAsync(LeaveUser leaveUser)
    {
        _database.Execute("DELETE FROM leaves WHERE user_id = $id", ("$id", leaveUser.UserId));
        return Task.CompletedTask;
    }
}
