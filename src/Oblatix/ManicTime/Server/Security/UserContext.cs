namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The user whose data the services of a user context scope work on.
/// </summary>
public record UserContext(int UserId);
