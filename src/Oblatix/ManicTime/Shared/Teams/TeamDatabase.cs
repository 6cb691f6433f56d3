/*
 * Reads and saves teams with their members, and publishes every save as TeamSaved. Saving writes
 * the team row, then replaces its member rows, then notifies subscribers with the stored team.
 */
using System.Reactive.Subjects;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId, string? EnvironmentId);

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Teams are equal when their Ids match, whatever their names or members.
    /// </summary>
    public virtual bool Equals(Team? other) => other != null && other.Id == Id;

    public override int GetHashCode() => Id;
}

public record TeamSaved(Team Team);

/// <summary>
/// Teams and their members kept in the SQLite store; every save is published as <see cref="TeamSaved"/>.
/// </summary>
public class TeamDatabase : IDisposable
{
    private readonly Subject<TeamSaved> _saved = new();

    public IObservable<TeamSaved> Saved => _saved;

    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        // The LEFT JOIN keeps a team without members as one row whose member columns are null.
        var rows = await Database.QueryAsync("SELECT t.Id, t.Name, m.UserId, m.EnvironmentId FROM Teams t LEFT JOIN TeamMembers m ON m.TeamId = t.Id ORDER BY t.Id", [],
            reader => (Id: reader.GetInt32(0), Name: reader.GetString(1),
                Member: reader.IsDBNull(2) ? null : new TeamMember(reader.GetInt32(2), reader.IsDBNull(3) ? null : reader.GetString(3))),
            cancellationToken).ConfigureAwait(false);
        // Such a row gives a null Member, which is filtered out, so that team gets an empty
        // Members array.
        return rows.GroupBy(r => (r.Id, r.Name))
            .Select(g => new Team(g.Key.Id, g.Key.Name, g.Where(r => r.Member != null).Select(r => r.Member!).ToArray()))
            .ToArray();
    }

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        var id = team.Id;
        // Id 0 means a new team; the row id SQLite assigns becomes its Id.
        if (id == 0)
        {
            id = (await Database.QueryAsync("INSERT INTO Teams (Name) VALUES ($name); SELECT last_insert_rowid();", [new("$name", team.Name)],
                reader => reader.GetInt32(0), cancellationToken).ConfigureAwait(false)).Single();
        }
        else
        {
            await Database.ExecuteAsync("UPDATE Teams SET Name = $name WHERE Id = $id", [new("$name", team.Name), new("$id", id)], cancellationToken).ConfigureAwait(false);
        }

        // Deleting all member rows before inserting makes the saved list replace the old one. An
        // empty Members leaves the team with none.
        await Database.ExecuteAsync("DELETE FROM TeamMembers WHERE TeamId = $id", [new("$id", id)], cancellationToken).ConfigureAwait(false);
        foreach (var member in team.Members)
        {
            await Database.ExecuteAsync("INSERT INTO TeamMembers (TeamId, UserId, EnvironmentId) VALUES ($id, $userId, $environmentId)",
                [new("$id", id), new("$userId", member.UserId), new("$environmentId", member.EnvironmentId)], cancellationToken).ConfigureAwait(false);
        }

        var saved = team with { Id = id };
        // Subscribers run here, before SaveAsync returns, and see the team with its store Id.
        _saved.OnNext(new TeamSaved(saved));
        return saved;
    }

    public void Dispose() => _saved.Dispose();
}
