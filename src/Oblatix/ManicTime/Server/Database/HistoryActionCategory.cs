/*
 * Category values, stored by name in the history table's category column.
 */
namespace Oblatix.ManicTime.Server.Database;

public enum HistoryActionCategory
{
    ResetPassword,
    UserUpdated
}
