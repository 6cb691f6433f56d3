/*
 * Static shortcuts that write Application-category lines through Writer. While Writer is null,
 * every call is dropped without error. Errors log the exception's full ToString text.
 */
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

public static class ApplicationLog
{
    public static FileLoggerWriter? Writer { get; set; }

    public static void WriteInfo(string message) => Writer?.Write("Information", "Application", message);

    /// <summary>
    /// Formats with the current culture.
    /// </summary>
    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

    public static void WriteInfo(ApplicationStopLogEntry entry) => WriteInfo(entry.ToString());

    public static void WriteError(Exception exception) => Writer?.Write("Error", "Application", exception.ToString());
}
