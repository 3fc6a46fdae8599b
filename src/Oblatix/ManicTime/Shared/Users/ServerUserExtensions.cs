/*
 * Adds a null check whose true result tells nullable analysis the user is non-null. Set copies the
 * user, then writes one property found through reflection from the given expression.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.Users;

public static class ServerUserExtensions
{
    public static bool CheckExists([NotNullWhen(true)] this ServerUser user) => user != null;

    /// <summary>
    /// A copy of the user with the property set.
    /// </summary>
    public static ServerUser Set<T>(this ServerUser user, Expression<Func<ServerUser, T>> property, T value)
    {
        // The copy is taken first, so the caller's instance stays unchanged.
        var copy = user with { };
        ((PropertyInfo)((MemberExpression)property.Body).Member).SetValue(copy, value);
        return copy;
    }
}
