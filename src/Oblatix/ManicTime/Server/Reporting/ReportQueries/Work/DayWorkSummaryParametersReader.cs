/*
 * Reads activities for a range of days and groups them for day work summaries. The query takes the
 * activity rows starting in the day range, joined to their timelines for user and environment, in
 * start order. The query's users and grouping function are then applied in memory. The result
 * pairs those groups with the query's required presence.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>
/// Which users' days to summarize, how to group them, and the presence they require.
/// </summary>
public record DayWorkSummaryQuery<TGroup>(IReadOnlyCollection<int> UserIds, DateOnly FromDay, DateOnly ToDay, Func<UserEnvironment, TGroup> GetGroup,
    RequiredPresence? RequiredPresence = null) where TGroup : notnull;

public record DayActivity(UserEnvironment UserEnvironment, DateTime StartLocalTime, DateTime EndLocalTime);

public record DayWorkSummaryGroupedParameters<TGroup>(Dictionary<TGroup, DayActivity[]> ActivitiesByGroup, RequiredPresence? RequiredPresence) where TGroup : notnull;

/// <summary>
/// Reads the activities of the query's users and days from the store, grouped as the query says.
/// </summary>
public class DayWorkSummaryParametersReader
{
    public async Task<DayWorkSummaryGroupedParameters<TGroup>> GetGroupedAsync<TGroup>(DayWorkSummaryQuery<TGroup> query, CancellationToken cancellationToken)
        where TGroup : notnull
    {
        using var profiling = Profiler.Task();
        // Rows for all users in the range are read. The user filter runs afterwards, in memory.
        var activities = await Database.QueryAsync(
            """
            SELECT t.UserId, t.EnvironmentId, a.StartLocalTime, a.EndLocalTime FROM Activities a JOIN Timelines t ON t.TimelineKey = a.TimelineKey
            WHERE a.StartLocalTime >= $from AND a.StartLocalTime < $to ORDER BY a.StartLocalTime
            """,
            [new("$from", query.FromDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), new("$to", query.ToDay.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))],
            reader => new DayActivity(new UserEnvironment(reader.GetInt32(0), reader.IsDBNull(1) ? "" : reader.GetString(1)),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture), DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture)),
            cancellationToken).ConfigureAwait(false);
        // GroupBy keeps the start-time order inside each array. A group with no activities is
        // absent from the dictionary rather than empty.
        return new(activities.Where(a => query.UserIds.Contains(a.UserEnvironment.UserId)).GroupBy(a => query.GetGroup(a.UserEnvironment)).ToDictionary(g => g.Key, g => g.ToArray()), query.RequiredPresence);
    }
}
