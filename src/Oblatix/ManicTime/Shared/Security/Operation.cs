/*
 * Operations a caller is checked for before doing them.
 */
namespace Oblatix.ManicTime.Shared.Security;

public enum Operation
{
    ManageSystemSettings,
    AdministerSettings,
    AdministerScreenshots,
    ManageTags
}
