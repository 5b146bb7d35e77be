/*
 * Builds one connection string from the app's database path and hands out newly opened connections
 * that use it; each caller owns and disposes its connection.
 */
using ClipManager.Core.Services;
using Microsoft.Data.Sqlite;

namespace ClipManager.Data;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(AppPaths paths)
    {
        // ForeignKeys turns on enforcement for every connection, which the schema's ON DELETE
        // rules depend on. DefaultTimeout is the command timeout in seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            ForeignKeys = true,
            DefaultTimeout = 10
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Clears idle pooled connections for this connection string. The connection built here is
    /// never opened and only identifies the pool.
    /// </summary>
    public void ClearPool()
    {
        using var conn = new SqliteConnection(_connectionString);
        SqliteConnection.ClearPool(conn);
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        return conn;
    }
}
