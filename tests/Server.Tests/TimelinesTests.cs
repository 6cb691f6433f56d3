/*
 * Checks merging a tags timeline into a user's server tag timeline, including its role check and
 * refusals, the per-timeline update lock, and the text of timeline error messages.
 * AddTimelineAsync writes timelines and activities straight into the tables. SignIn puts a user
 * with the given roles on the shared HTTP context.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Server.Tests;

public class TimelinesTests
{
    /// <summary>
    /// Each timeline gets device PC1, and each tag tuple becomes one activity with its start, end
    /// and text.
    /// </summary>
    private static async Task AddTimelineAsync(int userId, string key, string schema, params (string Start, string End, string Text)[] tags)
    {
        await Database.ExecuteAsync("INSERT INTO Timelines (TimelineKey, UserId, SchemaName, DeviceName) VALUES ($k, $u, $s, 'PC1')",
            [new("$k", key), new("$u", userId), new("$s", schema)]);
        foreach (var (start, end, text) in tags)
        {
            await Database.ExecuteAsync("INSERT INTO Activities (TimelineKey, StartLocalTime, EndLocalTime, Text) VALUES ($k, $s, $e, $t)",
                [new("$k", key), new("$s", start), new("$e", end), new("$t", text)]);
        }
    }

    /// <summary>
    /// Texts come back ordered by start time, so assertions can compare whole lists.
    /// </summary>
    private static Task<List<string>> TagsAsync(string key) =>
        Database.QueryAsync("SELECT Text FROM Activities WHERE TimelineKey = $k ORDER BY StartLocalTime", [new("$k", key)], reader => reader.GetString(0));

    /// <summary>
    /// Passing an authentication type makes the identity count as authenticated; with no roles the
    /// user is signed in but is not an administrator.
    /// </summary>
    private static void SignIn(TestServer server, params string[] roles) =>
        server.Get<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(roles.Select(r => new Claim(ClaimTypes.Role, r)), "test")),
        };

    [Fact]
    public async Task MergeReplacesOnlyOverlappingTagsAndDeletesTheSource()
    {
        using var server = new TestServer();
        await AddTimelineAsync(1, "tags", "ManicTime/Tags", ("2026-01-01T09:00:00", "2026-01-01T10:00:00", "a"), ("2026-01-01T11:00:00", "2026-01-01T12:00:00", "b"));
        await AddTimelineAsync(1, "server", ServerTagTimelineService.SchemaName, ("2026-01-01T09:30:00", "2026-01-01T10:30:00", "old overlapping"), ("2026-01-01T13:00:00", "2026-01-01T14:00:00", "old kept"));
        SignIn(server, "Administrators");

        await server.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync("tags", CancellationToken.None);
        // Tag a overlaps old overlapping (9:30 to 10:30), so that one is dropped, while old kept
        // at 13:00 to 14:00 stays; b has nothing beneath it.
        Assert.Equal(["a", "b", "old kept"], await TagsAsync("server"));
        Assert.Empty(await TagsAsync("tags"));
        // The source timeline loses its activities and is itself removed.
        Assert.Null(await server.Get<Oblatix.ManicTime.Shared.Timelines.ITimelineService>().GetTimelineAsync("tags", CancellationToken.None));
    }

    [Fact]
    public async Task MergeRefusesWhatCannotBeMerged()
    {
        using var server = new TestServer();
        await AddTimelineAsync(1, "server", ServerTagTimelineService.SchemaName);
        await AddTimelineAsync(2, "lonely", "ManicTime/Tags");
        var service = server.Get<MyTimelinesControllerService>();

        SignIn(server);
        // Without the Administrators role the merge is forbidden.
        await Assert.ThrowsAsync<ForbiddenException>(() => service.MergeTimelineIntoServerTagTimelineAsync("server", CancellationToken.None));
        SignIn(server, "Administrators");
        await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("missing", CancellationToken.None));
        // lonely belongs to user 2, who has no server tag timeline to merge into.
        await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("lonely", CancellationToken.None));
        var same = await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("server", CancellationToken.None));
        Assert.Equal("Cannot merge same timeline!", same.Message);
    }

    [Fact]
    public async Task TimelineLockGivesUpAfterTheTimeout()
    {
        var locks = new TimelineLockService();
        using (await locks.LockTimelineForUpdateAsync("t", TimeSpan.FromSeconds(1), CancellationToken.None))
        {
            // While t is held, a second request for t gives up after 50 ms with a
            // TimeoutException, but a different key is not blocked.
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("t", TimeSpan.FromMilliseconds(50), CancellationToken.None));
            (await locks.LockTimelineForUpdateAsync("other", TimeSpan.FromSeconds(1), CancellationToken.None)).Dispose();
        }

        (await locks.LockTimelineForUpdateAsync("t", TimeSpan.FromSeconds(1), CancellationToken.None)).Dispose();
    }

    [Fact]
    public async Task ErrorMessageNamesTheTimeline()
    {
        using var server = new TestServer();
        var owner = await UsersTests.CreateUnlockedAsync(server, "owner");
        await AddTimelineAsync(owner.Id, "tl", "ManicTime/Tags");
        var helper = server.Get<ErrorHelper>();
        var error = new InvalidOperationException("boom");

        // A known timeline is named by its key, owner display name (which CreateUnlockedAsync
        // uppercases), device and schema.
        Assert.StartsWith("Error on timeline tl, OWNER, PC1, ManicTime/Tags. ", await helper.CreateTimelineErrorMessageAsync(error, "tl", CancellationToken.None));
        // For an unknown key only the key is given, followed by the exception's type and message.
        Assert.StartsWith("Error on timeline missing. System.InvalidOperationException: boom", await helper.CreateTimelineErrorMessageAsync(error, "missing", CancellationToken.None));
    }
}
