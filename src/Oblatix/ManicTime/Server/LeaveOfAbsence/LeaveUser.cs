namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A user who has leaves of absence.
/// </summary>
public record LeaveUser(int UserId);
