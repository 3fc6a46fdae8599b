using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// The risk profile evaluations. The scope is a deleted user's, so bringing them up to date removes that user's.
/// </summary>
public class RiskProfileService
{
    private readonly UserContext _userContext;
    private readonly DocumentDatabase _documentDatabase;

    public RiskProfileService(UserContext userContext, DocumentDatabase documentDatabase)
    {
        _userContext = userContext;
        _documentDatabase = documentDatabase;
    }

    public Task EvaluateRiskProfilesAsync(CancellationToken cancellationToken) =>
        _documentDatabase.RemoveUserDocumentsAsync("riskProfiles", _userContext.UserId);
}
