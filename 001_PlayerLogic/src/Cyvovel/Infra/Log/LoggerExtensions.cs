using NLog;

namespace Cyvovel.Infra.Log;

/// <summary>
/// Writes NLog events tagged with the <see cref="LogCyvovelContext"/> they belong to; the context
/// travels in the event property "Context". A message with arguments is formatted like
/// <see cref="string.Format(string, object[])"/>; one without is written as it is.
/// </summary>
public static class LoggerExtensions
{
    public static void Debug(this ILogger logger, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Debug, context, null, message, args);
    }

    public static void Debug(this ILogger logger, Exception exception, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Debug, context, exception, message, args);
    }

    public static void Info(this ILogger logger, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Info, context, null, message, args);
    }

    public static void Info(this ILogger logger, Exception exception, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Info, context, exception, message, args);
    }

    public static void Warn(this ILogger logger, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Warn, context, null, message, args);
    }

    public static void Warn(this ILogger logger, Exception exception, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Warn, context, exception, message, args);
    }

    public static void Error(this ILogger logger, LogCyvovelContext context, string message, params object[] args)
    {
        Write(logger, LogLevel.Error, context, null, message, args);
    }

    public static void Error(this ILogger logger, Exception exception, LogCyvovelContext context, string message = null, params object[] args)
    {
        Write(logger, LogLevel.Error, context, exception, message, args);
    }

    private static void Write(ILogger logger, LogLevel level, LogCyvovelContext context, Exception exception, string message, object[] args)
    {
        if (!logger.IsEnabled(level))
        {
            return;
        }

        var text = args is { Length: > 0 } ? string.Format(message, args) : message;
        var logEvent = new LogEventInfo(level, logger.Name, text) { Exception = exception };
        logEvent.Properties["Context"] = context;
        logger.Log(typeof(LoggerExtensions), logEvent);
    }
}
