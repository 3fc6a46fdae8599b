using System.DirectoryServices.AccountManagement;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A Windows account as a user source, keyed by its security id or directory id.
/// </summary>
public record WindowsUser(string Username, string UserKey) : IUserSource
{
    /// <summary>
    /// The account's security id, where Windows gave it.
    /// </summary>
    public string Sid { get; init; }

    public string UserType => UserTypes.Windows;

    /// <summary>
    /// The display name and e-mail of the account in the domain; null off Windows or when the domain does not answer.
    /// </summary>
    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || Sid == null)
            return null;
        try
        {
            return await Task.Run(() =>
            {
                using var context = new PrincipalContext(ContextType.Domain);
                using var principal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, Sid);
                return principal == null ? null : new UserDetails(principal.DisplayName, principal.EmailAddress);
            }, cancellationToken).WaitAsync(timeout, cancellationToken);
        }
        catch (Exception ex) when (ex is PrincipalException or TimeoutException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }
}
