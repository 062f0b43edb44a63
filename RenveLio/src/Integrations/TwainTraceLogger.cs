using System;
using System.Globalization;
using Pelletec.NTwain;
using Serilog;

namespace RenveLio.Integrations;

/// <summary>
/// Implements Logger to log Twain diagnostic messages to the system log.
/// </summary>
public class TwainTraceLogger : ILog
{
    private ILogger _logger;
    /// <summary>
    /// Prepended to every message so TWAIN driver output can be told apart from the rest of the
    /// system log.
    /// </summary>
    private readonly string PREFIX = "TWAIN: ";

    /// <summary>
    /// Initializes a new instance of the TwainTraceLogger class.
    /// </summary>
    public TwainTraceLogger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Controls whether debug-level messages are enabled.
    /// </summary>
    public bool IsDebugEnabled { get; set; }
    /// <summary>
    /// Controls whether information-level messages are enabled.
    /// </summary>
    public bool IsInfoEnabled { get; set; }
    /// <summary>
    /// Controls whether error-level messages are enabled.
    /// </summary>
    public bool IsErrorEnabled { get; set; }

    /// <summary>
    /// Logs a debug message to the system log.
    /// </summary>
    /// <param name="message">A message.</param>
    public void Debug(string message)
    {
        // The IsDebugEnabled, IsInfoEnabled and IsErrorEnabled flags are not consulted here;
        // filtering is left to the Serilog logger's own level.
        _logger.Debug(PREFIX + message);
    }

    /// <summary>
    /// Logs a formatted debug message to the system log.
    /// </summary>
    /// <param name="messageFormat">A string format message.</param>
    /// <param name="args">Zero or more items to pass to the format.</param>
    public void Debug(string messageFormat, params object[] args)
    {
        // Formats with the current culture, so numbers and dates in the text follow the host's
        // regional settings.
        Debug(string.Format(CultureInfo.CurrentCulture, messageFormat, args));
    }

    /// <summary>
    /// Logs an information message to the system log.
    /// </summary>
    /// <param name="message">A message.</param>
    public void Info(string message)
    {
        _logger.Information(PREFIX + message);
    }

    /// <summary>
    /// Logs a formatted information message to the system log.
    /// </summary>
    /// <param name="messageFormat">A string format message.</param>
    /// <param name="args">Zero or more items to pass to the format.</param>
    public void Info(string messageFormat, params object[] args)
    {
        Info(string.Format(CultureInfo.CurrentCulture, messageFormat, args));
    }

    /// <summary>
    /// Logs an error message to the system log.
    /// </summary>
    /// <param name="message">A message.</param>
    public void Error(string message)
    {
        _logger.Error(PREFIX + message);
    }

    /// <summary>
    /// Logs an error message with an exception to the system log.
    /// </summary>
    /// <param name="message">A message.</param>
    /// <param name="exception">An exception.</param>
    public void Error(string message, Exception exception)
    {
        // A null exception falls back to the plain message, so no trailing newline or empty
        // exception text is appended.
        if (exception == null)
        {
            Error(message);
            return;
        }
        // ToString keeps the exception type, message, stack trace and inner exceptions on the
        // lines after the message.
        Error(message + Environment.NewLine + exception.ToString());
    }

    /// <summary>
    /// Logs a formatted error message to the system log.
    /// </summary>
    /// <param name="messageFormat">A string format message.</param>
    /// <param name="exception">An exception.</param>
    /// <param name="args">Zero or more items to pass to the format.</param>
    public void Error(string messageFormat, Exception exception, params object[] args)
    {
        // Same null handling as the two-argument overload, applied after the format arguments are
        // substituted.
        if (exception == null)
        {
            Error(string.Format(CultureInfo.CurrentCulture, messageFormat, args));
            return;
        }
        Error(string.Format(CultureInfo.CurrentCulture, messageFormat, args) + Environment.NewLine + exception.ToString());
    }
}
