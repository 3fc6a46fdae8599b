using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Named sets of documents in the SQLite store.
/// </summary>
public class DocumentDatabase
{
    private readonly ServerDatabase _database;

    public DocumentDatabase(ServerDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// The metadata of the documents in the comma-separated sets.
    /// </summary>
    public IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentSetNames, DocumentQuery query) =>
        documentSetNames.Split(',')
            .SelectMany(setName => _database.Query("SELECT set_name, document_key, updated_utc_time FROM documents WHERE set_name = $set",
                r => new DocumentMetadata(ServerDatabase.Get<string>(r, "set_name"), ServerDatabase.Get<string>(r, "document_key"),
                    ServerDatabase.Get<DateTime>(r, "updated_utc_time")), ("$set", setName.Trim())))
            .ToAsyncEnumerable();

    /// <summary>
    /// The user's documents of the set, as key and content.
    /// </summary>
    public (string Key, string Content)[] GetUserDocuments(string setName, int userId) =>
        _database.Query("SELECT document_key, content FROM documents WHERE set_name = $set AND user_id = $user",
            r => (ServerDatabase.Get<string>(r, "document_key"), ServerDatabase.Get<string>(r, "content")), ("$set", setName), ("$user", userId)).ToArray();

    public void SaveUserDocument(string setName, string key, int userId, string content, DateTime updatedUtcTime)
    {
        _database.Execute("DELETE FROM documents WHERE set_name = $set AND document_key = $key AND user_id = $user",
            ("$set", setName), ("$key", key), ("$user", userId));
        _database.Insert("documents", ("set_name", setName), ("document_key", key), ("user_id", userId), ("content", content),
            ("updated_utc_time", updatedUtcTime));
    }

    /// <summary>
    /// Removes the user's documents of the set.
    /// </summary>
    public Task RemoveUserDocumentsAsync(string setName, int userId)
    {
        _database.Execute("DELETE FROM documents WHERE set_name = $set AND user_id = $user", ("$set", setName), ("$user", userId));
        return Task.CompletedTask;
    }
}
