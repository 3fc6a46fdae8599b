/*
 * A user type and key pair. Format joins them with a colon, so type Windows and key abc give
 * "Windows:abc".
 */
namespace Oblatix.ManicTime.Shared.Users;

public record UserTypeAndKey(string UserType, string Key)
{
    public static string Format(string userType, string key) => userType + ":" + key;
}
