/*
 * Appends each log line to a per-day file under a lock, both for direct callers and for ILogger
 * instances made per category; those loggers drop levels below Information.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to one file a day in the logs folder; also the logger provider through which
/// the host's and the services' ILogger output reaches that file.
/// </summary>
public sealed class FileLoggerWriter : ILoggerProvider
{
    private readonly string _logsDir;
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        _logsDir = logsDir;
    }

    /// <summary>
    /// The name takes the UTC date at each call, so writes after UTC midnight go to a new file.
    /// </summary>
    public string CurrentFilePath => Path.Combine(_logsDir, $"ServerLog-{DateTime.UtcNow:yyyy-MM-dd}.txt");

    public void Write(string level, string category, string message)
    {
        // The lock stops two writers of this instance from appending to the file at once.
        lock (_syncRoot)
        {
            // Creating the folder on every write lets logging start before the folder exists or go
            // on after it is removed.
            Directory.CreateDirectory(_logsDir);
            File.AppendAllText(CurrentFilePath, $"{DateTime.UtcNow:O} {level} [{category}] {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (IsEnabled(logLevel))
                writer.Write(logLevel.ToString(), category, formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}
