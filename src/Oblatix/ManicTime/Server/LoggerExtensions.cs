/*
 * Shorter names for the standard ILogger calls. Each method passes its message, and an exception
 * where one is given, straight to the matching LogDebug, LogInformation, LogWarning or LogError.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server;

public static class LoggerExtensions
{
    public static void Debug(this ILogger logger, string message) => logger.LogDebug(message);

    public static void Information(this ILogger logger, string message) => logger.LogInformation(message);

    public static void Warning(this ILogger logger, string message) => logger.LogWarning(message);

    public static void Warning(this ILogger logger, Exception exception, string message) => logger.LogWarning(exception, message);

    public static void Error(this ILogger logger, string message) => logger.LogError(message);

    public static void Error(this ILogger logger, Exception exception, string message) => logger.LogError(exception, message);
}
