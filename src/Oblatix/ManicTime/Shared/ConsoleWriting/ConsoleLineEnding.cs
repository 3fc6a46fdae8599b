/*
 * Whether a console entry ends its line or the next entry continues it.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleLineEnding
    {
        Line,
        Continue
    }
}
