using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// The productivity rules. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class ProductivityRuleService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public ProductivityRuleService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task UpdateProductivityRulesAsync(CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("productivityRules", _userContext.UserId);
}
