/*
 * Appends timestamped lines to a single file. As a logger provider, it gives loggers that forward
 * Information-level and higher entries to the same writer.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes the server's log lines to ManicTimeServer.log in the logs folder; also the web host's logger provider.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        FilePath = Path.Combine(logsDir, "ManicTimeServer.log");
    }

    public string FilePath { get; }

    public void Write(string level, string category, string message)
    {
        // The lock keeps lines from different threads of this process from interleaving. The
        // folder is created on every write, so a removed logs folder comes back.
        lock (_syncRoot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Each line holds the local time to the millisecond, then the level, category and
            // message.
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace entries are dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // The exception text follows the formatted message after a space.
                writer.Write(logLevel.ToString(), category, formatter(state, exception) + (exception == null ? "" : " " + exception));
            }
        }
    }
}
