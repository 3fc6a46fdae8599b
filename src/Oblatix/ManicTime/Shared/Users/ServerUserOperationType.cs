/*
 * Kinds of operation that UserAllowedOperationsBuilder can allow on a user.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserOperationType
{
    Delete,
    Lock,
    Unlock,
    Unarchive,
    ResetPassword,
    ChangeEmail
}
