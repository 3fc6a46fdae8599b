/*
 * Builds an authorization token on each read from the current request's user, admin only when
 * signed in under the built-in admin's name.
 */
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Security;

public class HttpContextAuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpContextAuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public AuthorizationToken Token
    {
        get
        {
            // Outside a request HttpContext is null, which gives a non-admin token.
            var identity = _httpContextAccessor.HttpContext?.User.Identity;
            return new AuthorizationToken(identity is { IsAuthenticated: true } && identity.Name == ManicTimeUser.Admin.Username);
        }
    }
}
