/*
 * Records the UTC time at construction and prints it in round-trip format.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public DateTime StoppedUtc { get; } = DateTime.UtcNow;

    public override string ToString() => $"Application stopped at {StoppedUtc:O} (UTC).";
}
