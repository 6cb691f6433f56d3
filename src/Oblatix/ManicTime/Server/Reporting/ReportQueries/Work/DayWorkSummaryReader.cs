/*
 * Builds per-group day work summaries in two steps: the injected parameters reader fetches grouped
 * parameters for the query, then DayWorkSummary.CreateGrouped turns them into a dictionary keyed
 * by group.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Profiling;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;



public class DayWorkSummaryReader
{
    private readonly DayWorkSummaryParametersReader _parametersReader;

    public DayWorkSummaryReader(DayWorkSummaryParametersReader parametersReader)
    {
        _parametersReader = parametersReader;
    }

    public async Task<Dictionary<TGroup, DayWorkSummary[]>> GetAsync<TGroup>(DayWorkSummaryQuery<TGroup> query, CancellationToken cancellationToken = default)
    {
        // The profiling scope ends when the method returns, so it covers both the awaited fetch
        // and the grouping.
        using var profiling = Profiler.Task();

        var groupedParameters = await _parametersReader.GetGroupedAsync(query, cancellationToken).ConfigureAwait(false);
        return DayWorkSummary.CreateGrouped(groupedParameters);
    }
}
