using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// The development themes. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class DevelopmentThemesService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public DevelopmentThemesService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task UpdateDevelopmentThemesAsync(CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("developmentThemes", _userContext.UserId);
}
