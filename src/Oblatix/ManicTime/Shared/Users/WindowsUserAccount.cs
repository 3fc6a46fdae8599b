namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Wraps the stored user that a Windows username matched.
/// </summary>
public record WindowsUserAccount(ServerUser ManicTimeUser);
