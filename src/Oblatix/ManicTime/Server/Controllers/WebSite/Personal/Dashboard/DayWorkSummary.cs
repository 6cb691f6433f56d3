using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// One day of work: first start, last end (from the day's midnight, so past 24 h when it ends the next day) and the time its activities cover; whether the day covered the required presence, when one is required.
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
        var midnight = day.ToDateTime(TimeOnly.MinValue);
        var start = new TimeOnlySeconds((int)(activities.Min(a => a.StartLocalTime) - midnight).TotalSeconds);
        var end = new TimeOnlySeconds((int)(activities.Max(a => a.EndLocalTime) - midnight).TotalSeconds);
        var workSeconds = 0;
        var coveredUntil = midnight;
        foreach (var activity in activities.OrderBy(a => a.StartLocalTime))
        {
            var from = activity.StartLocalTime > coveredUntil ? activity.StartLocalTime : coveredUntil;
            if (activity.EndLocalTime > from)
            {
                workSeconds += (int)(activity.EndLocalTime - from).TotalSeconds;
                coveredUntil = activity.EndLocalTime;
            }
        }

        bool? meetsRequiredPresence = requiredPresence == null
            ? null
            : (requiredPresence.FromTotalSeconds ?? 0) >= start.Seconds && (requiredPresence.ToTotalSeconds ?? 0) <= end.Seconds;
        return new DayWorkSummary(day, start, end, workSeconds, meetsRequiredPresence);
    }
}
