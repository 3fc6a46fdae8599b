namespace Oblatix.ManicTime.Shared.Users;

public interface IWindowsUserFinder
{
    /// <summary>
    /// The Windows account with the name, or null.
    /// </summary>
    WindowsUser Find(string username);
}
