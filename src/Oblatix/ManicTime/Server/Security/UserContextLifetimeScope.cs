/*
 * Wraps an Autofac lifetime scope: Resolve passes straight through, and disposal, synchronous or
 * asynchronous, ends the scope and its disposable components.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Security;

public sealed class UserContextLifetimeScope : IDisposable, IAsyncDisposable
{
    private readonly ILifetimeScope _lifetimeScope;

    public UserContextLifetimeScope(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public T Resolve<T>() => _lifetimeScope.Resolve<T>();

    public void Dispose() => _lifetimeScope.Dispose();

    public ValueTask DisposeAsync() => _lifetimeScope.DisposeAsync();
}
