/*
 * Reads and deletes rows of the annual_leaves table through the server database. AnnualLeaves runs
 * a fresh query on each read. The removal deletes each id with its own statement and sums the
 * affected row counts.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public class AnnualLeaveDatabase
{
    private readonly ServerDatabase _database;

    public AnnualLeaveDatabase(ServerDatabase database)
    {
        _database = database;
    }

    public AnnualLeave[] AnnualLeaves =>
        _database.Query("SELECT id, user_id FROM annual_leaves", r => new AnnualLeave(ServerDatabase.Get<int>(r, "id"), ServerDatabase.Get<int>(r, "user_id"))).ToArray();

    /// <summary>
    /// True when any annual leave was removed.
    /// </summary>
    public Task<bool> RemoveByIdsAsync(IEnumerable<int> ids) =>
        Task.FromResult(ids.Sum(id => _database.Execute("DELETE FROM annual_leaves WHERE id = $id", ("$id", id))) > 0);
}
