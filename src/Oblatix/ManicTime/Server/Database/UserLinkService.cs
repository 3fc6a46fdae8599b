namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The links that users hold, in the SQLite store.
/// </summary>
public class UserLinkService
{
    private readonly ServerDatabase _database;

    public UserLinkService(ServerDatabase database)
    {
        _database = database;
    }

    public Task RemoveUserLinksAsync(int userId, CancellationToken cancellationToken)
    {
        _database.Execute("DELETE FROM user_links WHERE user_id = $id", ("$id", userId));
        return Task.CompletedTask;
    }
}
