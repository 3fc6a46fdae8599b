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
}
