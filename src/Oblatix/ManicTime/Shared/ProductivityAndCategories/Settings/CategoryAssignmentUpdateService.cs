using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// The assignments of applications and web sites to categories. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class CategoryAssignmentUpdateService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public CategoryAssignmentUpdateService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task UpdateCategoryAssignmentsAsync(CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("categoryAssignments", _userContext.UserId);
}
