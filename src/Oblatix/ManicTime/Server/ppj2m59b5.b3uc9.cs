/*
 * Returns true for a null or empty list; false tells nullable analysis the list isn't null.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server;

#nullable enable

public static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>([System.Diagnostics.CodeAnalysis.NotNullWhen(false)] this System.Collections.Generic.IList<T>? collection)
    {
        return collection == null || collection.Count == 0;
    }
}
