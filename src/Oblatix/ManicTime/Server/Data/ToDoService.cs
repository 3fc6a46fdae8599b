using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// The to-do lists. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class ToDoService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public ToDoService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task UpdateToDoListsAsync(bool updateOnlyLastModifiedToDos, CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("toDoLists", _userContext.UserId);
}
