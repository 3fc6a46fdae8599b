using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// The categories. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class CategoryDatabase
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public CategoryDatabase(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task UpdateCategoriesHavingReferenceToDeletedUserAsync(CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("categories", _userContext.UserId);
}
