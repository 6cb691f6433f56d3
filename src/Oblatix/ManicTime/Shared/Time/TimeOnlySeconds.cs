namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A time of day to the second.
/// </summary>
public readonly record struct TimeOnlySeconds(int Seconds)
{
    public static TimeOnlySeconds FromTimeOnly(TimeOnly time) => new((int)(time.Ticks / TimeSpan.TicksPerSecond));

    public double ToTimeSpanSeconds() => TimeSpan.FromSeconds(Seconds).TotalSeconds;
}
