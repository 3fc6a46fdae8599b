/*
 * Maps server users between the SQLite users table and ServerUser objects, and also handles team
 * roles, deletion markers, Windows username checks and history rows. GetAsync builds one SELECT
 * from a base query that joins the primary team's name, and adds a parameterised AND clause for
 * each query filter. Every read goes through Read, which fills a ServerUser from the columns.
 * Writes go through Values, which lists column-value pairs for either the editable details or
 * every column. All work runs synchronously on ServerDatabase, and the async methods return tasks
 * that are already complete.
 */
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

public class UserDatabase : IUserDatabase
{
    /// <summary>
    /// WHERE 1 = 1 lets every filter be appended as " AND ...". The LEFT JOIN keeps users that have
    /// no primary team, giving them a null team name.
    /// </summary>
    private const string Select =
        "SELECT u.*, t.name AS primary_team_name FROM users u LEFT JOIN teams t ON t.id = u.primary_team_id WHERE 1 = 1";

    private readonly ServerDatabase _database;

    public UserDatabase(ServerDatabase database)
    {
        _database = database;
    }

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        var sql = Select;
        var parameters = new List<(string, object)>();
        // Unless the query asks to include them, users marked deleted and archived users are
        // filtered out.
        if (!query.IncludeMarkedAsDeleted)
            sql += " AND u.deleted = 0";
        if (!query.IncludeArchived)
            sql += " AND u.archived = 0";
        // A null list means no filter on this column.
        if (query.UserIds != null)
            sql += " AND u.id IN (" + In(parameters, query.UserIds) + ")";
        if (query.OidcSubjects != null)
            sql += " AND u.oidc_subject IN (" + In(parameters, query.OidcSubjects) + ")";
        // The pair must match exactly and case-sensitively, so callers have to normalise the key;
        // the Basic sign-in lowercases it.
        if (query.UserTypeAndKey != null)
        {
            sql += " AND u.user_type = $type AND u.user_key = $key";
            parameters.Add(("$type", query.UserTypeAndKey.UserType));
            parameters.Add(("$key", query.UserTypeAndKey.Key));
        }

        // Ordering by id gives a stable order to callers that take the first or the single row.
        return Task.FromResult(_database.Query(sql + " ORDER BY u.id", Read, parameters.ToArray()).ToArray());
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// An id of 0 means a new user: the row is inserted and the generated id is used. Any other id
    /// overwrites every column of that row. The user is then read back with deleted users included,
    /// so the result holds the stored values and the joined team name.
    /// </summary>
    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var id = user.Id;
        if (id == 0)
            id = (int)_database.Insert("users", Values(user, all: true));
        else
            _database.Update("users", id, Values(user, all: true));
        return (await GetAsync((UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }).WithUserIds(id), cancellationToken)).Single();
    }

    /// <summary>
    /// Builds a ServerUser through CreateNew from the incoming user's fields, passing null and 0
    /// for two of them, and saves it through the ServerUser overload.
    /// </summary>
    public Task<ServerUser> SaveAsync(ManicTimeUser user, CancellationToken cancellationToken) =>
        SaveAsync(ServerUser.CreateNew(user.UserType, user.UserKey, user.Username, user.DisplayName, null, user.Password,
            user.Token, user.CookieSecret, user.LockSecret, 0, user.OidcSubject), cancellationToken);

    /// <summary>
    /// Unlike SaveAsync, this writes every column regardless of user.Id and does not return the new
    /// id.
    /// </summary>
    public void InsertUser(ServerUser user) => _database.Insert("users", Values(user, all: true));

    /// <summary>
    /// Writes only the detail columns, so type, key, token, secrets, reset data, mail error,
    /// archived and deleted keep their stored values.
    /// </summary>
    public void UpdateUser(ServerUser user) => _database.Update("users", user.Id, Values(user, all: false));

    public void DeleteUser(int userId) => _database.Execute("DELETE FROM users WHERE id = $id", ("$id", userId));

    /// <summary>
    /// The provider stores the boolean in the locked column as 1 or 0.
    /// </summary>
    public void LockUser(int userId) => _database.Update("users", userId, ("locked", true));

    public void UnlockUser(int userId) => _database.Update("users", userId, ("locked", false));

    /// <summary>
    /// A null team id stores NULL, and Read then gives the user no primary team.
    /// </summary>
    public void SetPrimaryTeamId(int userId, int? primaryTeamId) => _database.Update("users", userId, ("primary_team_id", primaryTeamId));

    /// <summary>
    /// DISTINCT lists each team once, even when the user has several membership rows in it.
    /// </summary>
    public Task<TeamRole[]> GetTeamRolesAsync(int userId) =>
        Task.FromResult(_database.Query("SELECT DISTINCT team_id FROM team_members WHERE user_id = $id",
            r => new TeamRole(ServerDatabase.Get<int>(r, "team_id")), ("$id", userId)).ToArray());

    /// <summary>
    /// The same id may be marked more than once; GetUserIdsToBeDeleted removes the repeats with
    /// DISTINCT.
    /// </summary>
    public void InsertUserIdToBeDeleted(int userId) => _database.Insert("users_to_be_deleted", ("user_id", userId));

    public List<int> GetUserIdsToBeDeleted() =>
        _database.Query("SELECT DISTINCT user_id FROM users_to_be_deleted", r => ServerDatabase.Get<int>(r, "user_id"));

    /// <summary>
    /// Clears every marker, not only the markers of one user.
    /// </summary>
    public void ResetDeletedUsersRemovalIndicator() => _database.Execute("DELETE FROM users_to_be_deleted");

    /// <summary>
    /// Groups undeleted Windows accounts by lowercased username and reports each group that has
    /// more than one row. MIN picks one spelling, so "Ann" and "ann" are reported as "Ann".
    /// </summary>
    public DuplicateUsername[] GetDuplicateWindowsUsernames() =>
        _database.Query("SELECT MIN(username) AS username FROM users WHERE deleted = 0 AND user_type = $type GROUP BY lower(username) HAVING COUNT(*) > 1",
            r => new DuplicateUsername(ServerDatabase.Get<string>(r, "username")), ("$type", UserTypes.Windows)).ToArray();

    /// <summary>
    /// The match ignores case for ASCII letters only, because SQLite's built-in lower() folds only
    /// ASCII.
    /// </summary>
    public WindowsUserAccount[] FindManyUsersByWindowsUsername(string username) =>
        _database.Query(Select + " AND u.deleted = 0 AND u.user_type = $type AND lower(u.username) = lower($username) ORDER BY u.id",
            r => new WindowsUserAccount(Read(r)), ("$type", UserTypes.Windows), ("$username", username)).ToArray();

    /// <summary>
    /// Copies the stored password from one user to another. When $keep is 0 it always overwrites;
    /// otherwise it writes only when the target's password is NULL or empty. If the source user
    /// does not exist, the subquery gives NULL, and that NULL is written.
    /// </summary>
    public void UpdateUserPasswords(int fromUserId, int toUserId, bool keepExisting) =>
        _database.Execute("UPDATE users SET password = (SELECT password FROM users WHERE id = $from) WHERE id = $to AND ($keep = 0 OR password IS NULL OR password = '')",
            ("$from", fromUserId), ("$to", toUserId), ("$keep", keepExisting));

    /// <summary>
    /// Copies user type and key from the source user and sets is_windows_user. This happens only
    /// when the source's type equals the name of the given UserSourceIdType value; otherwise no row
    /// changes.
    /// </summary>
    public void UpdateUserXrefSourceIDType(int userId, int sourceIdType, int fromUserId, bool isWindowsUser) =>
        _database.Execute("""
            UPDATE users SET (user_type, user_key) = (SELECT user_type, user_key FROM users WHERE id = $from), is_windows_user = $windows
            WHERE id = $id AND EXISTS (SELECT 1 FROM users WHERE id = $from AND user_type = $type)
            """,
            ("$id", userId), ("$from", fromUserId), ("$type", ((UserSourceIdType)sourceIdType).ToString()), ("$windows", isWindowsUser));

    /// <summary>
    /// The enums are stored by name, and the time is stored as round-trip text through
    /// ServerDatabase's parameter mapping.
    /// </summary>
    public void InsertHistory(int userId, string performedBy, ServerHistoryActionType actionType, HistoryActionCategory category,
        string action, string detail, string value, DateTime time) =>
        _database.Insert("user_history", ("user_id", userId), ("performed_by", performedBy), ("action_type", actionType.ToString()),
            ("category", category.ToString()), ("action", action), ("detail", detail), ("value", value), ("time", time));

    /// <summary>
    /// Adds one numbered parameter per value, naming it from the current list count so that names
    /// stay unique across several IN lists. A first list of two values gives $p0 and $p1, and a
    /// later list starts at $p2. An empty array yields NULL, so IN (NULL) matches no row.
    /// </summary>
    private static string In<T>(List<(string, object)> parameters, T[] values) =>
        string.Join(", ", values.Select(value =>
        {
            var name = "$p" + parameters.Count;
            parameters.Add((name, value));
            return name;
        }).DefaultIfEmpty("NULL"));

    /// <summary>
    /// With all false, only the details an update may change are listed. With all true, the
    /// identity, secret and state columns are added for a full insert or overwrite.
    /// </summary>
    private static (string, object)[] Values(ServerUser user, bool all)
    {
        var details = new (string, object)[]
        {
            ("username", user.Username), ("name", user.Name), ("email", user.Email), ("source_email", user.SourceEmail),
            ("manager_id", user.ManagerId), ("source_user_id", user.SourceUserId), ("primary_team_id", user.PrimaryTeamId),
            ("locked", user.Locked), ("password", user.Password), ("configuration", user.Configuration),
            ("is_windows_user", user.IsWindowsUser)
        };
        return !all ? details : details.Concat(new (string, object)[]
        {
            ("user_type", user.UserType), ("user_key", user.UserKey), ("mail_error", user.MailError),
            ("oidc_subject", user.OidcSubject), ("token", user.Token), ("cookie_secret", user.CookieSecret),
            ("lock_secret", user.LockSecret), ("password_reset_secret", user.PasswordResetSecret),
            ("password_reset_date", user.PasswordResetDate), ("archived", user.Archived), ("deleted", user.Deleted)
        }).ToArray();
    }

    /// <summary>
    /// Reads the base query's columns by name. primary_team_name comes from the join, and a team is
    /// built only when primary_team_id is not NULL.
    /// </summary>
    private static ServerUser Read(SqliteDataReader r)
    {
        var primaryTeamId = ServerDatabase.Get<int?>(r, "primary_team_id");
        return new ServerUser(ServerDatabase.Get<string>(r, "username"))
        {
            Id = ServerDatabase.Get<int>(r, "id"),
            UserType = ServerDatabase.Get<string>(r, "user_type"),
            UserKey = ServerDatabase.Get<string>(r, "user_key"),
            Name = ServerDatabase.Get<string>(r, "name"),
            Email = ServerDatabase.Get<string>(r, "email"),
            SourceEmail = ServerDatabase.Get<string>(r, "source_email"),
            MailError = ServerDatabase.Get<string>(r, "mail_error"),
            SourceUserId = ServerDatabase.Get<string>(r, "source_user_id"),
            OidcSubject = ServerDatabase.Get<string>(r, "oidc_subject"),
            ManagerId = ServerDatabase.Get<int?>(r, "manager_id"),
            PrimaryTeam = primaryTeamId == null ? null : new Team(primaryTeamId.Value, ServerDatabase.Get<string>(r, "primary_team_name")),
            Password = ServerDatabase.Get<string>(r, "password"),
            Token = ServerDatabase.Get<string>(r, "token"),
            CookieSecret = ServerDatabase.Get<string>(r, "cookie_secret"),
            LockSecret = ServerDatabase.Get<string>(r, "lock_secret"),
            PasswordResetSecret = ServerDatabase.Get<string>(r, "password_reset_secret"),
            PasswordResetDate = ServerDatabase.Get<DateTime?>(r, "password_reset_date"),
            Configuration = ServerDatabase.Get<string>(r, "configuration"),
            Locked = ServerDatabase.Get<bool>(r, "locked"),
            Archived = ServerDatabase.Get<bool>(r, "archived"),
            Deleted = ServerDatabase.Get<bool>(r, "deleted"),
            IsWindowsUser = ServerDatabase.Get<bool>(r, "is_windows_user")
        };
    }
}
