using Oblatix.ManicTime.Shared.ConsoleWriting;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log: entries go to the log file; errors are shown on the console too.
/// </summary>
public static class ApplicationLog
{
    public static FileLoggerWriter Writer { get; private set; }

    public static void Initialize(FileLoggerWriter writer) => Writer = writer;

    public static void WriteInfo(string message) => Writer?.Write("Info", "Application", message);

    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

    public static void WriteInfo(object entry) => WriteInfo(entry.ToString());

    public static void WriteError(Exception exception)
    {
        Writer?.Write("Error", "Application", exception.ToString());
        ConsoleWriter.Error(exception.Message);
    }
}
