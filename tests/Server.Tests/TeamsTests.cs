/*
 * Checks how a user's primary team follows team membership, how users are grouped by primary team,
 * and how day work summaries are built from timeline activities. Primary team changes are polled
 * for with WaitForPrimaryTeamAsync, because the tests do not expect them right after a save.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TeamsTests
{
    /// <summary>
    /// Reads the user up to 60 times, 250 ms apart, about 15 seconds in all, and stops early once
    /// the primary team matches; the last value read is returned so a failed assertion shows it.
    /// </summary>
    private static async Task<int?> WaitForPrimaryTeamAsync(TestServer server, int userId, int? expected)
    {
        int? actual = null;
        for (var i = 0; i < 60; i++)
        {
            actual = (await server.Get<IUserDatabase>().GetUsersAsync(CancellationToken.None, userId)).Single().PrimaryTeamId;
            if (actual == expected)
            {
                break;
            }

            await Task.Delay(250);
        }

        return actual;
    }

    [Fact]
    public async Task PrimaryTeamsFollowTheTeams()
    {
        using var server = new TestServer();
        var ann = await UsersTests.CreateUnlockedAsync(server, "ann");
        // Team 1 is written straight into the tables, with a null environment on the membership.
        await Database.ExecuteAsync("INSERT INTO Teams (Id, Name) VALUES (1, 'One'); INSERT INTO TeamMembers (TeamId, UserId, EnvironmentId) VALUES (1, $id, NULL)", [new("$id", ann.Id)]);
        Assert.Equal(1, await WaitForPrimaryTeamAsync(server, ann.Id, 1));

        var teams = server.Get<TeamDatabase>();
        var two = await teams.SaveAsync(new Team(0, "Two", [new TeamMember(ann.Id, null)]), CancellationToken.None);
        await teams.SaveAsync(new Team(1, "One", [new TeamMember(ann.Id, "device only")]), CancellationToken.None);
        // Once her membership in One gets an environment value, her primary team moves to Two,
        // where the environment is null.
        Assert.Equal(two.Id, await WaitForPrimaryTeamAsync(server, ann.Id, two.Id));

        await teams.SaveAsync(two with { Members = [] }, CancellationToken.None);
        // With no qualifying membership left, the primary team becomes null.
        Assert.Null(await WaitForPrimaryTeamAsync(server, ann.Id, null));

        // another team inserted right behind a new one, as a concurrent save does
        await Database.ExecuteAsync("CREATE TRIGGER Behind AFTER INSERT ON Teams WHEN NEW.Name = 'Three' BEGIN INSERT INTO Teams (Name) VALUES ('Four'); END", []);
        // The returned Id must be the row this save inserted, not the row the trigger added after
        // it.
        var three = await teams.SaveAsync(new Team(0, "Three", []), CancellationToken.None);
        Assert.Equal("Three", (await teams.GetAllAsync(CancellationToken.None)).Single(t => t.Id == three.Id).Name);
    }

    [Fact]
    public void GroupByPrimaryTeamLeavesOutUsersWithNone()
    {
        var team = new Team(1, "One", []);
        var users = new[] { new ServerUser { Id = 1, PrimaryTeamId = 1 }, new ServerUser { Id = 2 }, new ServerUser { Id = 3, PrimaryTeamId = 9 } };
        // User 2 has no primary team and user 3's team 9 is not in the dictionary, so only user 1
        // is grouped.
        var groups = users.GroupByPrimaryTeam(u => u, new Dictionary<int, Team> { [1] = team }).ToArray();
        Assert.Equal(team, Assert.Single(groups).Key);
        Assert.Equal([1], groups[0].Select(u => u.Id));
    }

    [Fact]
    public async Task DayWorkSummariesComeFromTheActivities()
    {
        using var server = new TestServer();
        await Database.ExecuteAsync(
            """
            INSERT INTO Timelines (TimelineKey, UserId, SchemaName) VALUES ('t1', 1, 'ManicTime/ComputerUsage'), ('t2', 2, 'ManicTime/ComputerUsage'), ('t3', 1, 'ManicTime/Tags');
            INSERT INTO Activities (TimelineKey, StartLocalTime, EndLocalTime) VALUES
                ('t1', '2026-03-02T08:00:00', '2026-03-02T12:00:00'), ('t1', '2026-03-02T13:00:00', '2026-03-02T17:00:00'), ('t3', '2026-03-02T10:00:00', '2026-03-02T11:00:00'),
                ('t1', '2026-03-03T09:00:00', '2026-03-03T10:00:00'), ('t2', '2026-03-03T08:00:00', '2026-03-03T11:30:00'), ('t2', '2026-03-03T22:00:00', '2026-03-04T01:00:00'),
                ('t2', '2026-03-05T10:00:00', '2026-03-05T11:00:00');
            """, []);
        var reader = server.Get<DayWorkSummaryReader>();
        // Required presence runs from 32400 to 57600 seconds into the day.
        var presence = new RequiredPresence(new(9 * 3600), new(16 * 3600));

        var byUser = await reader.GetAsync(new DayWorkSummaryQuery<int>([1, 2], new(2026, 3, 2), new(2026, 3, 3), u => u.UserId, presence));
        // On user 1's first day the ComputerUsage activities sum to 4 h + 4 h = 28800 seconds, and
        // the Tags activity does not count; the span from 8:00 to 17:00 covers the presence. The
        // next day has only 3600 seconds, from 9:00 to 10:00, which does not cover it.
        Assert.Equal([(new DateOnly(2026, 3, 2), 8 * 3600, true), (new DateOnly(2026, 3, 3), 3600, false)],
            byUser[1].Select(d => (d.Day, d.WorkSeconds, d.MeetsRequiredPresence == true)));
        // User 2 has one entry only, because the activity on a day after the range is left out.
        var endsAfterMidnight = Assert.Single(byUser[2]);
        // The late activity ends after midnight, so the end time reaches 90000 seconds. Work is
        // 12600 + 10800 = 23400 seconds, and the span from 28800 to 90000 covers the presence even
        // though the work is not continuous.
        Assert.Equal((8 * 3600, 25 * 3600, 23400, true),
            (endsAfterMidnight.StartTime.Seconds, endsAfterMidnight.EndTime.Seconds, endsAfterMidnight.WorkSeconds, endsAfterMidnight.MeetsRequiredPresence == true));

        // User 3 has no timelines, so the single-user read gives null.
        Assert.Null(await reader.GetSingleOrNullAsync(new DayWorkSummaryQuery<int>([3], new(2026, 3, 2), new(2026, 3, 3), u => u.UserId)));
        var single = await reader.GetSingleOrNullAsync(new DayWorkSummaryQuery<int>([2], new(2026, 3, 2), new(2026, 3, 3), u => u.UserId));
        Assert.Equal(new DateOnly(2026, 3, 3), Assert.Single(single!).Day);
    }
}
