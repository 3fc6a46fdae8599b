// Stand-in for the code's hidden diagnostic messages, which are not part of this source: they hold
// no content, and every lookup throws.

internal static class DiagnosticMessages
{
    internal static string wbe => throw new NotSupportedException("The diagnostic messages are not part of this source.");

    internal static string wbf => wbe;
}
