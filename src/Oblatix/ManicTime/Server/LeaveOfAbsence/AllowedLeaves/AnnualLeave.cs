/*
 * An annual leave row, holding its id and the owning user's id.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId);
