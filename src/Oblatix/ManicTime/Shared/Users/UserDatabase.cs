/*
 * Stores ServerUser records in the Users table by reflection: each public settable property other
 * than Id and FullName is a column of the same name. Reads load every row and filter in memory.
 * Saves insert or update one row and drop that user from ServerUser.Cache. ToDb and FromDb map
 * addresses, times and flags onto SQLite types.
 */
using System.Globalization;
using System.Net.Mail;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Users;

public record UserDatabaseQuery
{
    /// <summary>
    /// All includes archived users but still leaves out users marked as deleted.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new() { IncludeArchived = true };

    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    /// <summary>
    /// Null means no id filter; an empty array matches no user.
    /// </summary>
    public int[]? UserIds { get; init; }
    public bool IncludeArchived { get; init; }
    public bool IncludeMarkedAsDeleted { get; init; }

    /// <summary>
    /// UserKey is checked only together with UserType; a key alone filters nothing.
    /// </summary>
    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<IList<ServerUser>> SelectAsync(Func<IEnumerable<ServerUser>, IEnumerable<ServerUser>> query, CancellationToken cancellationToken);
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
    Task UpdateAsync(ServerUser user, CancellationToken cancellationToken);
    Task UpdateAsync(ServerUser identity, Action<ServerUser> update, CancellationToken cancellationToken);
    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The Users table of the SQLite store; a column for each stored property of <see cref="ServerUser"/>.
/// </summary>
public class UserDatabase : IUserDatabase
{
    /// <summary>
    /// Id is read and written separately, and FullName would duplicate DisplayName. Computed and
    /// static properties have no setter, so they are skipped. One array drives the SQL column list,
    /// the parameters and the reader ordinals, so their orders always line up.
    /// </summary>
    private static readonly PropertyInfo[] Columns = typeof(ServerUser).GetProperties()
        .Where(p => p.CanWrite && p.GetSetMethod() != null && p.Name is not (nameof(ServerUser.Id) or nameof(ServerUser.FullName)))
        .ToArray();

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        var users = await ReadAllAsync(cancellationToken).ConfigureAwait(false);
        // Type and key must both match exactly, case-sensitively. For example, UserType
        // "ManicTime" with UserKey "alice" passes only that user, and only if the archive and
        // delete flags allow it.
        return users.Where(u =>
                (query.UserType == null || u.UserType == query.UserType && u.UserKey == query.UserKey)
                && (query.UserIds == null || query.UserIds.Contains(u.Id))
                && (query.IncludeArchived || !u.IsArchived)
                && (query.IncludeMarkedAsDeleted || !u.Deleted))
            .ToArray();
    }

    /// <summary>
    /// With no ids the params array is empty, so the result is empty.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public async Task<IList<ServerUser>> SelectAsync(Func<IEnumerable<ServerUser>, IEnumerable<ServerUser>> query, CancellationToken cancellationToken) =>
        query(await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToList();

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var values = Columns.Select(p => new KeyValuePair<string, object?>("$" + p.Name, ToDb(p.GetValue(user)))).ToList();
        string sql;
        if (user.Id == 0)
        {
            // The inserted row's id comes back as the scalar result.
            sql = $"INSERT INTO Users ({string.Join(", ", Columns.Select(p => p.Name))}) VALUES ({string.Join(", ", Columns.Select(p => "$" + p.Name))}); SELECT last_insert_rowid();";
        }
        else
        {
            // SELECT $Id returns the given Id, so both branches read the id the same way.
            sql = $"UPDATE Users SET {string.Join(", ", Columns.Select(p => p.Name + " = $" + p.Name))} WHERE Id = $Id; SELECT $Id;";
            values.Add(new("$Id", user.Id));
        }

        await using var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Nulls become DBNull, so the parameter is sent as SQL NULL.
        values.ForEach(v => command.Parameters.AddWithValue(v.Key, v.Value ?? DBNull.Value));
        var id = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // The cached copy is dropped, so the next read by id sees the stored row.
        ServerUser.Cache.TryRemove(id, out _);
        // The caller's record is not changed; only the returned copy carries the new Id.
        return user with { Id = id };
    }

    public Task UpdateAsync(ServerUser user, CancellationToken cancellationToken) => SaveAsync(user, cancellationToken);

    public Task UpdateAsync(ServerUser identity, Action<ServerUser> update, CancellationToken cancellationToken)
    {
        // The action changes a shallow copy, so identity keeps its old values.
        var user = identity with { };
        update(user);
        return SaveAsync(user, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        foreach (var table in Constants.OperatingDbTables)
        {
            // The Users table is matched on Id and the other tables on UserId. Each statement
            // selects the deleted ids from Users at that moment, so tables listed after Users find
            // none.
            var column = table == Server.Models.SqlUsers.TableOperatingName ? "Id" : "UserId";
            await Database.ExecuteAsync($"DELETE FROM [{Constants.DbSchemaName}].[{table}] WHERE {column} IN (SELECT Id FROM Users WHERE Deleted = 1)", [], cancellationToken).ConfigureAwait(false);
        }

        // Rows were removed outside SaveAsync, so the whole cache is emptied.
        ServerUser.Cache.Clear();
    }

    private static Task<List<ServerUser>> ReadAllAsync(CancellationToken cancellationToken) =>
        Database.QueryAsync($"SELECT Id, {string.Join(", ", Columns.Select(p => p.Name))} FROM Users ORDER BY Id", [], reader =>
        {
            // Ordinal 0 is Id; column i of the array is ordinal i + 1.
            var user = new ServerUser { Id = reader.GetInt32(0) };
            for (var i = 0; i < Columns.Length; i++)
            {
                Columns[i].SetValue(user, FromDb(reader, i + 1, Columns[i].PropertyType));
            }

            return user;
        }, cancellationToken);

    /// <summary>
    /// Addresses are stored in their text form. Times are stored as invariant text with trailing
    /// zero fractions trimmed. The time's Kind is not stored, so times read back as Unspecified.
    /// </summary>
    private static object? ToDb(object? value) => value switch
    {
        MailAddress address => address.ToString(),
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        _ => value,
    };

    private static object? FromDb(SqliteDataReader reader, int ordinal, Type type)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        // Nullable types are unwrapped, so int? is read as int and bool? as bool.
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Flags are stored as integers, and any non-zero value reads as true. Anything not listed
        // is read as text.
        return type == typeof(MailAddress) ? new MailAddress(reader.GetString(ordinal))
            : type == typeof(DateTime) ? DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture)
            : type == typeof(bool) ? reader.GetInt64(ordinal) != 0
            : type == typeof(int) ? reader.GetInt32(ordinal)
            : reader.GetString(ordinal);
    }
}
