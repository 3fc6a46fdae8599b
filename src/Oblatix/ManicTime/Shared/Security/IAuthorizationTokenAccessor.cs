namespace Oblatix.ManicTime.Shared.Security;

public interface IAuthorizationTokenAccessor
{
    /// <summary>
    /// The token of the signed-in caller of the current request.
    /// </summary>
    AuthorizationToken Token { get; }
}
