using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    /// <summary>
    /// Items with no user, no primary team, or a team id missing from teamById are dropped rather
    /// than grouped.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser?> getUser, IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            if (user is { PrimaryTeamId: { } teamId })
            {
                return teamById.GetValueOrDefault(teamId);
            }

            return null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team?> getPrimaryTeam)
    {
        // The team is computed once per item; nulls are filtered before GroupBy, so no group has a
        // null key.
        return source
            .Select(a => new { Item = a, Team = getPrimaryTeam(a) })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team!, a => a.Item);
    }
}
