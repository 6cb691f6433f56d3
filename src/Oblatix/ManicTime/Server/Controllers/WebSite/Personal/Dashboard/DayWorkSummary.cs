using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// One day of work: first start, last end and time worked; whether the day covered the required presence, when one is required.
/// </summary>
public record DayWorkSummary(DateOnly Day, TimeOnlySeconds StartTime, TimeOnlySeconds EndTime, int WorkSeconds, bool? MeetsRequiredPresence)
{
    public static Dictionary<TGroup, DayWorkSummary[]> CreateGrouped<TGroup>(DayWorkSummaryGroupedParameters<TGroup> parameters) where TGroup : notnull =>
        parameters.ActivitiesByGroup.ToDictionary(
            group => group.Key,
            group => group.Value.GroupBy(a => DateOnly.FromDateTime(a.StartLocalTime)).OrderBy(day => day.Key)
                .Select(day => Create(day.Key, day.ToArray(), parameters.RequiredPresence)).ToArray());

    private static DayWorkSummary Create(DateOnly day, DayActivity[] activities, RequiredPresence? requiredPresence)
    {
        var start = TimeOnlySeconds.FromTimeOnly(TimeOnly.FromDateTime(activities.Min(a => a.StartLocalTime)));
        var end = TimeOnlySeconds.FromTimeOnly(TimeOnly.FromDateTime(activities.Max(a => a.EndLocalTime)));
        var workSeconds = (int)activities.Sum(a => (a.EndLocalTime - a.StartLocalTime).TotalSeconds);
        bool? meetsRequiredPresence = requiredPresence == null
            ? null
            : (requiredPresence.FromTotalSeconds ?? 0) >= start.Seconds && (requiredPresence.ToTotalSeconds ?? 0) <= end.Seconds;
        return new DayWorkSummary(day, start, end, workSeconds, meetsRequiredPresence);
    }
}
