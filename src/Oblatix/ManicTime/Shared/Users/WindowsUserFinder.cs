/*
 * Resolves a Windows account name to its security id, returning a WindowsUser keyed by that id. It
 * returns null off Windows or when the name maps to no account.
 */
using System.Security.Principal;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Finds Windows accounts through Windows; elsewhere there are none.
/// </summary>
public class WindowsUserFinder : IWindowsUserFinder
{
    public WindowsUser Find(string username)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            var sid = new NTAccount(username).Translate(typeof(SecurityIdentifier)).Value;
            // Sid is set as well, because WindowsUser.GetUserDetailsAsync returns null without it.
            return new WindowsUser(username, sid) { Sid = sid };
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
