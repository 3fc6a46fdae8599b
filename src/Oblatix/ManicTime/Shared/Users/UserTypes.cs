namespace Oblatix.ManicTime.Shared.Users;

public static class UserTypes
{
    /// <summary>
    /// The server's own users, who sign in on the web with a password.
    /// </summary>
    public const string Web = "ManicTime";

    public const string Windows = "Windows";
}
