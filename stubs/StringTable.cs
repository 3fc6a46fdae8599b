// Stand-in for the code's hidden string table, which is not part of this source: it holds no
// content, and every lookup throws.

internal static class StringTable
{
    internal static string xsp(int id) =>
        throw new NotSupportedException($"String {id}: the string table is not part of this source.");

    internal static string Get(int id) => xsp(id);
}
