using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Shared.Users;

public static class ServerUserExtensions
{
    public static bool CheckExists([NotNullWhen(true)] this ServerUser user) => user != null;
}
