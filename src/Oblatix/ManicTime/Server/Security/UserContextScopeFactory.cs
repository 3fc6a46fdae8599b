using System.Collections.Concurrent;
using Autofac;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// One user context scope for each user, over the program's container, kept until the user is revoked.
/// </summary>
public class UserContextScopeFactory : IUserContextScopeFactory
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly ConcurrentDictionary<int, UserContextScope> _scopes = new();

    public UserContextScopeFactory(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public IEnumerable<UserContextScope> GetUserContextScopesForRevoke(int userId) =>
        [_scopes.GetOrAdd(userId, id => new UserContextScope(_lifetimeScope, new UserContext(id)))];

    public void RevokeUser(int userId) => _scopes.TryRemove(userId, out _);
}
