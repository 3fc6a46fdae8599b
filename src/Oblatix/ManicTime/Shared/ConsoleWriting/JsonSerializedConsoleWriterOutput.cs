/*
 * Turns console writer entries into one JSON object per line on standard output. Fragments ending
 * in Continue build up in a buffer until a Line ending prints them together. Only Info and Error
 * entries are kept, and a lock stops concurrent writers from mixing their fragments.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Dropped entry types leave the buffer untouched, so a pending fragment is not
                // lost.
                if (entryType != ConsoleWriterEntryType.Info && entryType != ConsoleWriterEntryType.Error)
                {
                    return;
                }

                // Earlier fragments are kept; Write("a", Continue) then Write("b", Line) prints
                // one payload holding "ab".
                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.Line:
                        // The entry type of the call that ends the line labels the whole joined
                        // text.
                        var json = JsonConvert.SerializeObject(new LogEntryPayload<string, string>(entryType.ToString(),
                            _continueOutputBuffer.ToString()));
                        Console.WriteLine(json);
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.Continue:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
