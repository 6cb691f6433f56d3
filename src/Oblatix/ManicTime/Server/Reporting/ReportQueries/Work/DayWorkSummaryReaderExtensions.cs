/*
 * Adds a single-group shortcut over DayWorkSummaryReader, plus a record for an optional presence
 * window whose bounds convert to total seconds.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public static class DayWorkSummaryReaderExtensions
{
    public static async Task<DayWorkSummary[]?> GetSingleOrNullAsync<TGroup>(this DayWorkSummaryReader reader, DayWorkSummaryQuery<TGroup> query, CancellationToken cancellationToken = default)
    {
        using var profiling = Profiler.Task();

        var actionsForDates = await reader.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // Single throws when more than one group comes back, so the query must target at most one
        // group; an empty result gives null.
        return actionsForDates.Any()
            ? actionsForDates.Single().Value
            : null;
    }
}

public record RequiredPresence(TimeOnlySeconds? From, TimeOnlySeconds? To)
{
    /// <summary>
    /// A missing bound stays null rather than becoming zero seconds.
    /// </summary>
    public int? FromTotalSeconds => (int?)From?.ToTimeSpanSeconds();
    public int? ToTotalSeconds => (int?)To?.ToTimeSpanSeconds();
}
