using Autofac;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Opens lifetime scopes in which the services work on the context's user.
/// </summary>
public class UserContextScope
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly UserContext _userContext;

    public UserContextScope(ILifetimeScope lifetimeScope, UserContext userContext)
    {
        _lifetimeScope = lifetimeScope;
        _userContext = userContext;
    }

    public UserContextLifetimeScope CreateScope() =>
        new(_lifetimeScope.BeginLifetimeScope(builder => builder.RegisterInstance(_userContext)));

    public UserContextLifetimeScope CreateAsyncScope() => CreateScope();
}
