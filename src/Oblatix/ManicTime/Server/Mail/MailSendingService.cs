using System.Net.Mail;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Mail;

/// <summary>
/// Sends mail to users through the SMTP host and port in the settings (mail.smtpHost, mail.smtpPort,
/// mail.from).
/// </summary>
public class MailSendingService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<MailSendingService> _logger;

    public MailSendingService(GlobalAppSettings appSettings, ILogger<MailSendingService> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
    }

    /// <summary>
    /// Tells the user that its account details could not be read; a failure is only logged.
    /// </summary>
    public Task SendBlockingUserFailMailIfAllowed(ServerUser user) =>
        SendMailAsync(user, MailSenderLocalizations.BODY_USER_DETAILS_FAILED, MailSenderLocalizations.SUBJECT_USER_DETAILS_FAILED, false, false);

    public Task SendRestPasswordMailAsync(ServerUser user, string resetLink) =>
        SendMailAsync(user, MailSenderLocalizations.BODY_PASSWORD_RESET.Replace("{1}", resetLink ?? ""), MailSenderLocalizations.SUBJECT_PASSWORD_RESET, false, true);

    /// <summary>
    /// Sends the mail to the user's address; a user without one gets none. With throwOnError a
    /// failure is thrown, else it is logged.
    /// </summary>
    public async Task SendMailAsync(ServerUser user, string body, string subject, bool isBodyHtml, bool throwOnError,
        CancellationToken sc = default)
    {
        if (string.IsNullOrEmpty(user.Email))
        {
            _logger.LogWarning("User {User} has no e-mail address; no mail sent.", user.Username);
            return;
        }

        try
        {
            var settings = _appSettings.GetSnapshot();
            using var client = new SmtpClient(settings.Get<string>("mail.smtpHost") ?? "127.0.0.1", settings.Get<int?>("mail.smtpPort") ?? 25);
            using var message = new MailMessage(settings.Get<string>("mail.from") ?? "server@localhost", user.Email, subject,
                string.Format(body, user.Username)) { IsBodyHtml = isBodyHtml };
            await client.SendMailAsync(message, sc);
        }
        catch (Exception ex) when (!throwOnError)
        {
            _logger.LogError(ex, "Failed to send mail to user {User}.", user.Username);
        }
    }
}
