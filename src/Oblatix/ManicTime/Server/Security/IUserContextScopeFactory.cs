namespace Oblatix.ManicTime.Server.Security;

public interface IUserContextScopeFactory
{
    /// <summary>
    /// The scopes in which the user's data is to be cleaned up after the user was deleted.
    /// </summary>
    IEnumerable<UserContextScope> GetUserContextScopesForRevoke(int userId);

    /// <summary>
    /// Forgets the user's scopes kept in memory.
    /// </summary>
    void RevokeUser(int userId);
}
