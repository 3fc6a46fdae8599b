namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: a user type and the key that identifies the user within it.
/// </summary>
public interface IUserSource
{
    string Username { get; }
    string UserType { get; }
    string UserKey { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
