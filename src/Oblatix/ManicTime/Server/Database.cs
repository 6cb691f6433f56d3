/*
 * Runs the server's data access on one SQLite file while offering SQL Server-shaped types
 * (DataContext, SqlCommand, SqlCommandBatch) to callers. Initialize stores a static connection
 * string and must run first. Each ExecuteAsync or QueryAsync call opens its own unpooled
 * connection, binds named parameters and disposes everything when it finishes. A static one-slot
 * semaphore lets one caller at a time hold the database exclusively, until it disposes the
 * returned releaser. SqlCommandBatch replays each SqlCommand's text and parameters through
 * ExecuteAsync.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The server's one SQLite database, &lt;dataDir&gt;/ManicTimeServer.db.
/// </summary>
public class Database
{
    public const string FileName = "ManicTimeServer.db";
    /// <summary>
    /// There is one slot, shared by every Database instance and by the static callers.
    /// </summary>
    private static readonly SemaphoreSlim ExclusiveLock = new(1, 1);
    private static string? _connectionString;

    public string ServerName => "SQLite";

    public bool IsInstanceOfAnalysisServer => false;

    public static void Initialize(string dataDir)
    {
        // With Pooling off, disposing a connection closes it instead of returning it to a pool.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, FileName), Pooling = false }.ToString();
    }

    public static Database[] GetServerDatabases() => [new Database()];

    public Task<DataContext[]> GetDataContextAsync() => Task.FromResult(new[] { new DataContext(this, Constants.WorkDatabaseName) });

    public static async Task<IDisposable> ExclusivelyLockDatabaseAsync()
    {
        await ExclusiveLock.WaitAsync().ConfigureAwait(false);
        return new Releaser();
    }

    public static async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        // If Initialize has not run, every open fails with InvalidOperationException.
        var connection = new SqliteConnection(_connectionString ?? throw new InvalidOperationException("Database is not initialized."));
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // SQLite functions belong to a single connection, so SYSUTCDATETIME is registered on every
        // new connection. This lets SQL Server-style statements that call it run here.
        connection.CreateFunction("SYSUTCDATETIME", () => DateTime.UtcNow);
        return connection;
    }

    public static async Task<int> ExecuteAsync(string sql, IEnumerable<KeyValuePair<string, object?>> parameters, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value is bound as DBNull.Value so that it reaches SQL as NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<List<T>> QueryAsync<T>(string sql, IEnumerable<KeyValuePair<string, object?>> parameters, Func<SqliteDataReader, T> read,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        var rows = new List<T>();
        // The await using declarations dispose the reader, then the command, then the connection,
        // in reverse order.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The read delegate is called once per row, while the reader is positioned on that
            // row.
            rows.Add(read(reader));
        }

        return rows;
    }

    private sealed class Releaser : IDisposable
    {
        public void Dispose() => ExclusiveLock.Release();
    }
}

/// <summary>
/// One database of a server; commands created here run on the SQLite file through <see cref="SqlCommandBatch"/>.
/// </summary>
public record DataContext(Database Server, string Database)
{
    public async Task<DbConnection> OpenConnectionAndWaitForUpgradeAndReplicationAsync() =>
        await Oblatix.ManicTime.Server.Database.OpenConnectionAsync().ConfigureAwait(false);

    /// <summary>
    /// The SqlCommand only carries text and parameters; SqlCommandBatch runs it on SQLite.
    /// </summary>
    public Task<SqlCommand> CreateCommandAsync(string sql) => Task.FromResult(new SqlCommand(sql));
}

/// <summary>
/// Parameters of a statement run by UserService.UpdateDatabasesAsync.
/// </summary>
public class DatabaseParameters : List<KeyValuePair<string, object?>>
{
    /// <summary>
    /// The SqlDbType is dropped; only the name and the value are kept.
    /// </summary>
    public void Add(string name, SqlDbType type, object? value) => Add(new(name, value));
}

public class SqlCommandBatch
{
    private readonly SqlCommand[] _commands;

    private SqlCommandBatch(SqlCommand[] commands)
    {
        _commands = commands;
    }

    /// <summary>
    /// All the commands go into a single batch.
    /// </summary>
    public static SqlCommandBatch[] CreateBatches(IEnumerable<SqlCommand> commands) => [new(commands.ToArray())];

    public void Send(int timeoutSeconds, SqlTransaction? transaction)
    {
        // One timeout covers the whole batch, not each command. The commands run one after
        // another, each on its own connection, and the caller blocks until they finish.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        foreach (var command in _commands)
        {
            var parameters = command.Parameters.Cast<SqlParameter>().Select(p => new KeyValuePair<string, object?>(p.ParameterName, p.Value));
            Oblatix.ManicTime.Server.Database.ExecuteAsync(command.CommandText, parameters, timeout.Token).GetAwaiter().GetResult();
        }
    }
}

public static class Constants
{
    /// <summary>
    /// "main" is SQLite's name for the primary database of a connection.
    /// </summary>
    public const string DbSchemaName = "main";
    public const string WorkDatabaseName = "main";

    /// <summary>Tables whose rows belong to one user (UserId; Users by Id).</summary>
    public static readonly string[] OperatingDbTables = ["TeamMembers", "RoleMembers", "Timelines", Models.SqlUsers.TableOperatingName];
}
