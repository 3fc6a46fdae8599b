/*
 * Action types, stored by name in the user history's action_type column.
 */
namespace Oblatix.ManicTime.Server.Database;

public enum ServerHistoryActionType
{
    ResetPassword,
    UserUpdated
}
