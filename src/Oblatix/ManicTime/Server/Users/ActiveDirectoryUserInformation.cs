namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// A user's entry in the directory.
    /// </summary>
    public record ActiveDirectoryUserInformation(
        string SourceUserId,
        string FirstName,
        string LastName,
        string Email,
        string Department,
        string ManagerSourceUserId,
        string ManagerEmail,
        bool IsDisabled);
}
