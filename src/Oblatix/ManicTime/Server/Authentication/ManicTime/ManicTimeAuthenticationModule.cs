/*
 * Authenticates requests that carry an HTTP Basic Authorization header against web-type user
 * accounts in the user database. HandleAuthenticateAsync decodes the header, looks the user up by
 * the lowercased username used as the account key, and rejects unknown or locked users or a wrong
 * password. On success it builds a principal with the user id and username claims under this
 * scheme's name. Challenges add a Basic realm header before the standard response.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared.Passwords;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// HTTP Basic sign-in for the server's own users, checked against the user database.
/// </summary>
public class ManicTimeAuthenticationModule : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "ManicTime";

    private readonly IUserDatabase _userDatabase;
    private readonly PasswordHasher _passwordHasher;

    public ManicTimeAuthenticationModule(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
        UrlEncoder encoder, IUserDatabase userDatabase, PasswordHasher passwordHasher)
        : base(options, logger, encoder)
    {
        _userDatabase = userDatabase;
        _passwordHasher = passwordHasher;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header or another scheme gives NoResult rather than Fail, so other handlers
        // may still authenticate the request.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
            !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            // Splitting with a limit of 2 keeps any further colons in the password: "ann:a:b"
            // gives username "ann" and password "a:b". A null parameter becomes empty, which
            // decodes to a single element with no colon.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Invalid credentials.");
        }

        // Without a colon there is only one element, so the lookup is skipped and the request
        // fails just below.
        var user = credentials.Length != 2
            ? null
            : (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.Web, credentials[0].ToLowerInvariant()),
                Context.RequestAborted)).SingleOrDefault();
        if (user == null || user.Locked || !_passwordHasher.VerifyPassword(user.Password, credentials[1]))
            return AuthenticateResult.Fail("Invalid username or password.");

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The header is set before the base challenge, which sets the 401 status.
        Response.Headers.WWWAuthenticate = "Basic realm=\"Server\"";
        return base.HandleChallengeAsync(properties);
    }
}
