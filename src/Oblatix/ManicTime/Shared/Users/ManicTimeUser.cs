namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The server's own user type: keyed by the lower-cased username. Two instances are the same user
/// when their keys match.
/// </summary>
public record ManicTimeUser(
    string Username = null,
    string DisplayName = null,
    string Password = null,
    string Token = null,
    string CookieSecret = null,
    string LockSecret = null,
    string PasswordResetSecret = null) : IUserSource
{
    public static readonly ManicTimeUser Admin = new("admin");
    public static readonly ManicTimeUser Guest = new("guest");
    public static readonly ManicTimeUser System = new("system");

    public DateTime? PasswordResetDate { get; init; }
    public string OidcSubject { get; init; }
    public string UserType => UserTypes.Web;
    public string UserKey => Username?.ToLowerInvariant();

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(DisplayName, null));

    public virtual bool Equals(ManicTimeUser other) => other is not null && UserKey == other.UserKey;

    public override int GetHashCode() => UserKey?.GetHashCode() ?? 0;
}
