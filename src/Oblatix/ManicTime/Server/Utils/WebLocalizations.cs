namespace Oblatix.ManicTime.Server.Utils;

/// <summary>
/// The texts of the recorded user actions; {0} is the username.
/// </summary>
public static class WebLocalizations
{
    public const string DetailPasswordResetWebUser = "Password of user {0} was reset";
    public const string UpdatePasswordRemotly = "The password was reset remotely";
    public const string HistoryEditedUser = "User {0} was edited";
    public const string DetailEditedUser = "The e-mail address was changed";
}
