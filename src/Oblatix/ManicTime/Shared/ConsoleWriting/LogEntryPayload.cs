/*
 * Immutable pair of an entry's type and message, both of caller-chosen types.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public record LogEntryPayload<TType, TMessage>(TType Type, TMessage Message);
}
