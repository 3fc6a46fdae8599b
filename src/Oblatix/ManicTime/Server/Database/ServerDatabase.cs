/*
 * Wraps the server's SQLite file. Each Execute, Insert, Update or Query call opens its own
 * unpooled connection, builds a command with named parameters, runs it and closes the connection.
 * When values are written, null becomes DBNull and DateTime becomes invariant round-trip text.
 * Get<T> reverses that mapping when reading, so dates keep their kind. The embedded schema creates
 * only the tables that do not exist yet.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The server's SQLite file in the data folder. All SQL takes its values as parameters.
/// </summary>
public class ServerDatabase
{
    /// <summary>
    /// IF NOT EXISTS makes the script safe to repeat on an existing file, but it never alters a
    /// table that already exists, so columns added here do not reach older files.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS users (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            user_type TEXT,
            user_key TEXT,
            username TEXT NOT NULL,
            name TEXT,
            email TEXT,
            source_email TEXT,
            mail_error TEXT,
            source_user_id TEXT,
            oidc_subject TEXT,
            manager_id INTEGER,
            primary_team_id INTEGER,
            password TEXT,
            token TEXT,
            cookie_secret TEXT,
            lock_secret TEXT,
            password_reset_secret TEXT,
            password_reset_date TEXT,
            configuration TEXT,
            locked INTEGER NOT NULL DEFAULT 0,
            archived INTEGER NOT NULL DEFAULT 0,
            deleted INTEGER NOT NULL DEFAULT 0,
            is_windows_user INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS users_to_be_deleted (user_id INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS teams (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS team_members (team_id INTEGER NOT NULL, user_id INTEGER NOT NULL, environment_id INTEGER);
        CREATE TABLE IF NOT EXISTS timelines (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timeline_key TEXT NOT NULL UNIQUE,
            owner_id INTEGER NOT NULL,
            schema_name TEXT,
            timeline_name TEXT,
            kind TEXT,
            timeline_type TEXT,
            is_promoted INTEGER NOT NULL DEFAULT 0,
            target_timeline_id INTEGER,
            target_timeline_name TEXT,
            promoted_by INTEGER,
            promoted_id INTEGER,
            promoted_time TEXT);
        CREATE TABLE IF NOT EXISTS timeline_tags (timeline_id INTEGER NOT NULL, start_time TEXT NOT NULL, end_time TEXT NOT NULL, tags TEXT);
        CREATE TABLE IF NOT EXISTS documents (set_name TEXT NOT NULL, document_key TEXT NOT NULL, user_id INTEGER, content TEXT, updated_utc_time TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS user_history (user_id INTEGER NOT NULL, performed_by TEXT, action_type TEXT NOT NULL, category TEXT NOT NULL,
            action TEXT, detail TEXT, value TEXT, time TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS user_links (user_id INTEGER NOT NULL, link TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS leaves (id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS annual_leaves (id INTEGER PRIMARY KEY AUTOINCREMENT, user_id INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS computers (user_id INTEGER NOT NULL, name TEXT NOT NULL);
        """;

    private readonly string _connectionString;

    public ServerDatabase(IGlobalAppSettingsSnapshot settings)
    {
        // With pooling off, disposing a connection really closes the file instead of returning the
        // connection to a pool.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(settings.DataDir(), "Server.db"),
            Pooling = false
        }.ToString();
    }

    /// <summary>
    /// The one place where the tables are created; the start calls it.
    /// </summary>
    public void CreateTables() => Execute(Schema);

    /// <summary>
    /// Returns ExecuteNonQuery's count of changed rows. Microsoft.Data.Sqlite runs each statement
    /// of a multi-statement script such as the schema.
    /// </summary>
    public int Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    public long Insert(string table, params (string Name, object Value)[] values)
    {
        using var connection = Open();
        // Each name serves as both the column and the parameter: ("name", x) gives column name and
        // parameter $name. The trailing SELECT last_insert_rowid() runs on the same connection, so
        // ExecuteScalar returns the new row's id.
        var sql = $"INSERT INTO {table} ({string.Join(", ", values.Select(a => a.Name))}) VALUES ({string.Join(", ", values.Select(a => "$" + a.Name))}); SELECT last_insert_rowid();";
        using var command = CreateCommand(connection, sql, values.Select(a => ("$" + a.Name, a.Value)).ToArray());
        // SQLite returns integers as Int64, so the cast to long holds.
        return (long)command.ExecuteScalar()!;
    }

    public int Update(string table, long id, params (string Name, object Value)[] values)
    {
        // For example, values ("locked", true) with id 7 give "UPDATE t SET locked = $locked WHERE
        // id = $id" with $id set to 7. Only tables that have an id column fit this method.
        var sql = $"UPDATE {table} SET {string.Join(", ", values.Select(a => a.Name + " = $" + a.Name))} WHERE id = $id";
        return Execute(sql, values.Select(a => ("$" + a.Name, a.Value)).Append(("$id", id)).ToArray());
    }

    /// <summary>
    /// Every row is read into the list before the connection is disposed, so read must not keep the
    /// reader. Each row passes through read once, in result order.
    /// </summary>
    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read())
            result.Add(read(reader));
        return result;
    }

    /// <summary>
    /// Reads a column as T; NULL gives the default. Dates are stored as round-trip text.
    /// </summary>
    public static T Get<T>(SqliteDataReader reader, string column)
    {
        var value = reader[column];
        // NULL gives default(T): null for reference and nullable types, and zero or false
        // otherwise.
        if (value is DBNull)
            return default;
        // Unwraps int? and DateTime? so that the conversion targets the underlying type; the
        // result then boxes back into the nullable.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // Parsing with RoundtripKind matches the "O" text that CreateCommand writes, so a UTC time
        // is read back as UTC.
        if (type == typeof(DateTime))
            return (T)(object)DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // All other types go through ChangeType: an INTEGER 1 gives true when read as bool and 1
        // when read as int.
        return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    private SqliteConnection Open()
    {
        // Creates a new connection for every call; the caller disposes it.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // AddWithValue needs DBNull to write SQL NULL. A DateTime is written as invariant "O"
            // text, which keeps its kind. Other values, bools included, pass through unchanged,
            // and the provider stores bools as 1 or 0.
            command.Parameters.AddWithValue(name, value switch
            {
                null => DBNull.Value,
                DateTime date => date.ToString("O", CultureInfo.InvariantCulture),
                _ => value
            });
        }

        return command;
    }
}
