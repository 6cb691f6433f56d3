namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A time of day to the second, counted from the day's midnight (past 24 h for a time on the next day).
/// </summary>
public readonly record struct TimeOnlySeconds(int Seconds)
{
    public double ToTimeSpanSeconds() => TimeSpan.FromSeconds(Seconds).TotalSeconds;
}
