namespace Oblatix.ManicTime.Shared.Users;

public static class UserTypes
{
    /// <summary>
    /// The server's own users, who sign in on the web with a password.
    /// </summary>
    public const string Web = "ManicTime";

    public const string Windows = "Windows";

    /// <summary>
    /// An account in which another user is impersonated; its key is that user's id.
    /// </summary>
    public const string Impersonated = "Impersonated";
}
