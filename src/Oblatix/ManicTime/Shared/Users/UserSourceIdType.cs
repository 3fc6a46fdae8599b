/*
 * Source id types; the explicit numbers 0 and 1 fix each member's value.
 */
namespace Oblatix.ManicTime.Shared.Users;

public enum UserSourceIdType
{
    ManicTime = 0,
    Windows = 1
}
