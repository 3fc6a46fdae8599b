/*
 * Static entry point for console messages: each call tags the text with its kind and passes it to
 * the replaceable Output.
 */
using System;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public static class ConsoleWriter
    {
        /// <summary>
        /// Plain lines unless the start asks for JSON output.
        /// </summary>
        public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

        /// <summary>
        /// Only Info can use Continue; warnings and errors always end their line.
        /// </summary>
        public static void Info(string entry, ConsoleLineEnding lineEnding = ConsoleLineEnding.Line) =>
            Output.Write(ConsoleWriterEntryType.Info, entry, lineEnding);

        public static void Warning(string entry) => Output.Write(ConsoleWriterEntryType.Warning, entry, ConsoleLineEnding.Line);

        public static void Error(string entry) => Output.Write(ConsoleWriterEntryType.Error, entry, ConsoleLineEnding.Line);
    }
}
