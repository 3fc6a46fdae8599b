/*
 * Constant subjects and bodies for the mails sent to users; the sending code fills {0} with the
 * username through string.Format.
 */
namespace Oblatix.ManicTime.Server.Mail;

/// <summary>
/// The texts of the mails sent to users; {0} is the username.
/// </summary>
public static class MailSenderLocalizations
{
    public const string SUBJECT_PASSWORD_NEW = "Your account has changed";
    public const string UserService_BODY_CHANGED = "Hello {0},\n\nthe e-mail address of your account has been changed.";
    public const string SUBJECT_PASSWORD_RESET = "Your password has been reset";
    /// <summary>
    /// {1} is swapped for the reset link by plain text replacement before {0} is formatted, so a
    /// null link leaves nothing in its place.
    /// </summary>
    public const string BODY_PASSWORD_RESET = "Hello {0},\n\nyour password has been reset; set a new one to sign in again. {1}";
    public const string SUBJECT_USER_DETAILS_FAILED = "Your account details could not be read";
    public const string BODY_USER_DETAILS_FAILED = "Hello {0},\n\nthe details of your Windows account could not be read from the domain.";
}
