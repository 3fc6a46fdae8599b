namespace Oblatix.ManicTime.Shared.Passwords;

/// <summary>
/// Salted PBKDF2 password hashes, made and checked by ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly Microsoft.AspNetCore.Identity.PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(null!, password);

    public bool VerifyPassword(string passwordHash, string password) =>
        !string.IsNullOrEmpty(passwordHash) &&
        _hasher.VerifyHashedPassword(null!, passwordHash, password) != Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed;
}
