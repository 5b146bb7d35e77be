/*
 * Reads and writes the Categories table through Dapper, opening a fresh connection from
 * SqliteConnectionFactory in each method and disposing it when the call ends. Rows are read into
 * the private CategoryRow type, whose ToModel parses the stored CreatedAt text back into a
 * DateTimeOffset. InsertAsync writes that text through Format, so both directions use the same
 * round-trip form. No method keeps state between calls.
 */
using System.Globalization;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Dapper;

namespace ClipManager.Data;

/// <summary>
/// Categories table; one connection per call, times stored as UTC "O" text like the other tables.
/// </summary>
public sealed class CategoryRepository : ICategoryRepository
{
    /// <summary>
    /// Dapper maps these columns to CategoryRow's properties by name, so a new column has to be
    /// added both here and to CategoryRow.
    /// </summary>
    private const string Columns = "Id, Name, Description, CreatedAt, SortOrder";

    private readonly SqliteConnectionFactory _factory;

    public CategoryRepository(SqliteConnectionFactory factory) => _factory = factory;

    public async Task<IReadOnlyList<Category>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<CategoryRow>(new CommandDefinition(
            $"SELECT {Columns} FROM Categories ORDER BY SortOrder, Name COLLATE NOCASE", cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => r.ToModel()).ToList();
    }

    public async Task<Category?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        var row = await conn.QuerySingleOrDefaultAsync<CategoryRow>(new CommandDefinition(
            $"SELECT {Columns} FROM Categories WHERE Id=@id", new { id }, cancellationToken: ct)).ConfigureAwait(false);
        // Null when no row has the id; Dapper's QuerySingleOrDefault throws if more than one row
        // comes back.
        return row?.ToModel();
    }

    public async Task<long> InsertAsync(Category category, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // Both statements run in one command on the same connection, so last_insert_rowid returns
        // this insert's id. CreatedAt is passed already formatted because the column holds text.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO Categories (Name, Description, CreatedAt, SortOrder) VALUES (@Name, @Description, @createdAt, @SortOrder);
            SELECT last_insert_rowid();
            """,
            new { category.Name, category.Description, createdAt = Format(category.CreatedAt), category.SortOrder },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    public Task RenameAsync(long id, string name, CancellationToken ct = default) =>
        ExecAsync("UPDATE Categories SET Name=@name WHERE Id=@id", new { id, name }, ct);

    /// <summary>
    /// Items of the category stay in history: the foreign key's ON DELETE SET NULL uncategorises
    /// them.
    /// </summary>
    public Task DeleteAsync(long id, CancellationToken ct = default) =>
        ExecAsync("DELETE FROM Categories WHERE Id=@id", new { id }, ct);

    public async Task<bool> NameExistsAsync(string name, long? excludingId, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // A null excludingId makes the Id clause true, so every row is checked. Passing an id
        // leaves that category out, so renaming "work" to "Work" is not reported as a clash with
        // itself.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM Categories WHERE Name=@name COLLATE NOCASE AND (@excludingId IS NULL OR Id<>@excludingId)",
            new { name, excludingId }, cancellationToken: ct)).ConfigureAwait(false);
        return count > 0;
    }

    public async Task<int> GetNextSortOrderAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // COALESCE makes an empty table yield 1; otherwise the result is one past the highest
        // order, e.g. orders 1, 2, 5 give 6.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(MAX(SortOrder), 0) + 1 FROM Categories", cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Live (not trashed) items per category; categories without items are absent.</summary>
    public async Task<IReadOnlyDictionary<long, int>> GetItemCountsAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<(long CategoryId, long Count)>(new CommandDefinition(
            "SELECT CategoryId, COUNT(*) FROM ClipboardItems WHERE IsDeleted=0 AND CategoryId IS NOT NULL GROUP BY CategoryId",
            cancellationToken: ct)).ConfigureAwait(false);
        // SQLite returns COUNT as a 64-bit integer, so the tuple reads a long that is narrowed to
        // int here.
        return rows.ToDictionary(r => r.CategoryId, r => (int)r.Count);
    }

    private async Task ExecAsync(string sql, object param, CancellationToken ct)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(sql, param, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Converting to UTC first makes every stored value end in Z, e.g. 14:30 at -03:00 is written
    /// as 17:30:00.0000000Z.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private sealed class CategoryRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string CreatedAt { get; set; } = "";
        public int SortOrder { get; set; }

        /// <summary>
        /// RoundtripKind honours the trailing Z, so the parsed value carries a zero offset.
        /// </summary>
        public Category ToModel() => new()
        {
            Id = Id,
            Name = Name,
            Description = Description,
            CreatedAt = DateTimeOffset.Parse(CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            SortOrder = SortOrder,
        };
    }
}
