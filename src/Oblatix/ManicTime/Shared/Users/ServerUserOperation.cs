namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// An operation that the current user may do on a user.
/// </summary>
public record ServerUserOperation(ServerUserOperationType Type);
