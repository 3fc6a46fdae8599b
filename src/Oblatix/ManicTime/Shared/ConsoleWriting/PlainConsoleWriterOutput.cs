/*
 * Writes console entries as bare text, ignoring their kind; Continue leaves the cursor on the same
 * line for the next entry.
 */
using System;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class PlainConsoleWriterOutput : IConsoleWriterOutput
    {
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            if (lineEnding == ConsoleLineEnding.Line)
                Console.WriteLine(entry);
            else
                Console.Write(entry);
        }
    }
}
