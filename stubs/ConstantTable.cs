// Stand-in for the code's hidden constant table, which is not part of this source: it holds no
// content, and every lookup throws.

internal static class ConstantTable
{
    internal static int xsv(int id) =>
        throw new NotSupportedException($"Constant {id}: the constant table is not part of this source.");

    internal static int Get(int id) => xsv(id);
}
