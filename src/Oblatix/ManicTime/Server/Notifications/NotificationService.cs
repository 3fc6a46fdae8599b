namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Tells other devices and clients of configuration changes. The user service holds it; nothing here calls a member of it.
/// </summary>
public class NotificationService
{
}
