/*
 * Reads and writes string values in the Settings key/value table, opening a fresh connection from
 * the factory for each call.
 */
using ClipManager.Core.Abstractions;
using Dapper;

namespace ClipManager.Data;

public sealed class SettingsRepository : ISettingsRepository
{
    private readonly SqliteConnectionFactory _factory;

    public SettingsRepository(SqliteConnectionFactory factory) => this._factory = factory;

    /// <summary>
    /// Returns null when no row has the key.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        await using var conn = await this._factory.OpenAsync(ct).ConfigureAwait(false);
        return await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT Value FROM Settings WHERE Key=@key", new { key }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// An upsert: it inserts the key or, if the key already exists, replaces its value, so repeated
    /// calls leave a single row.
    /// </summary>
    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        await using var conn = await this._factory.OpenAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Settings(Key, Value) VALUES (@key, @value) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value",
            new { key, value }, cancellationToken: ct)).ConfigureAwait(false);
    }
}
