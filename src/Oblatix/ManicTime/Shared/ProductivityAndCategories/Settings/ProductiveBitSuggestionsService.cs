using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// The suggestions of productive applications. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class ProductiveBitSuggestionsService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public ProductiveBitSuggestionsService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task UpdateProductivityBitSuggestionsAsync(CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("productiveBitSuggestions", _userContext.UserId);
}
