/*
 * Reads and writes roles with their member user ids in the Roles and RoleMembers tables. Reads
 * always load every role and filter in memory. Saving replaces a role's whole member list.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Roles and their members (user ids) kept in the SQLite store.
/// </summary>
public class ServerRoleDatabase
{
    public const string AdministratorsRoleName = "Administrators";

    public async Task<RoleModel[]> GetAllAsync(CancellationToken cancellationToken)
    {
        // With the LEFT JOIN, a role without members still returns one row, with a null UserId.
        var rows = await Database.QueryAsync("SELECT r.RoleId, r.Name, r.IsDefault, m.UserId FROM Roles r LEFT JOIN RoleMembers m ON m.RoleId = r.RoleId ORDER BY r.Name", [],
            reader => (RoleId: reader.GetString(0), Name: reader.GetString(1), IsDefault: reader.IsDBNull(2) ? (bool?)null : reader.GetBoolean(2),
                UserId: reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3)),
            cancellationToken).ConfigureAwait(false);
        // GroupBy keeps the order in which roles first appear, so roles stay sorted by name.
        // Member ids are returned as decimal strings, and a memberless role gets an empty Users
        // array.
        return rows.GroupBy(r => r.RoleId).Select(g => new RoleModel
        {
            RoleId = g.Key,
            Name = g.First().Name,
            IsDefault = g.First().IsDefault,
            Users = g.Where(r => r.UserId != null).Select(r => r.UserId!.Value.ToString()).ToArray(),
        }).ToArray();
    }

    /// <summary>
    /// Compares string ids, matching the strings that GetAllAsync produces.
    /// </summary>
    public async Task<RoleModel[]> GetRolesOfUserAsync(int userId, CancellationToken cancellationToken) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.Users.Contains(userId.ToString())).ToArray();

    public async Task SaveAsync(RoleModel role, CancellationToken cancellationToken)
    {
        // A new role gets a 32-character hex id. The id is also written back to the caller's
        // object.
        role.RoleId ??= Guid.NewGuid().ToString("N");
        // The role row is upserted and all existing members are deleted before the current list is
        // inserted.
        await Database.ExecuteAsync("INSERT OR REPLACE INTO Roles (RoleId, Name, IsDefault) VALUES ($id, $name, $isDefault); DELETE FROM RoleMembers WHERE RoleId = $id",
            [new("$id", role.RoleId), new("$name", role.Name), new("$isDefault", role.IsDefault)], cancellationToken).ConfigureAwait(false);
        foreach (var userId in role.Users)
        {
            // A non-numeric id throws FormatException after the role row and the earlier members
            // have been written.
            await Database.ExecuteAsync("INSERT INTO RoleMembers (RoleId, UserId) VALUES ($id, $userId)", [new("$id", role.RoleId), new("$userId", int.Parse(userId))], cancellationToken).ConfigureAwait(false);
        }
    }
}
