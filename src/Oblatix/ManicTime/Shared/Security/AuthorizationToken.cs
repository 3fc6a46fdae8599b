namespace Oblatix.ManicTime.Shared.Security;

/// <summary>
/// The built-in admin may do every operation; no other user holds an operation.
/// </summary>
public class AuthorizationToken
{
    private readonly bool _isAdmin;

    public AuthorizationToken(bool isAdmin)
    {
        _isAdmin = isAdmin;
    }

    public bool IsAuthorized(Operation operation) => _isAdmin;

    /// <summary>
    /// Throws UnauthorizedAccessException, which the web server answers with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}
