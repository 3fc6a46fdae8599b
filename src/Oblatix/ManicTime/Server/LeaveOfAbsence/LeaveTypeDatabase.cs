namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// The kinds of leave. The user service holds it; nothing here calls a member of it.
/// </summary>
public class LeaveTypeDatabase
{
}
