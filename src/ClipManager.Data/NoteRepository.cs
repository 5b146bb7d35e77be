/*
 * Stores and reads notes, note folders and tags in SQLite through Dapper, opening a fresh
 * connection from the factory for each call and disposing it when that call ends. Reads land in
 * the private FolderRow and NoteRow classes, whose ToModel turns 0/1 integer flags into bools and
 * stored text back into DateTimeOffset; writes pass timestamps through Format. QueryAsync and
 * CountAsync share BuildWhere, so a page of notes and its total use the same filter, and tags come
 * from a second query that is attached per note. Tags are kept both as NoteTags rows and as a
 * space-joined TagsText column on the note, and InsertAsync and SetTagsAsync write both inside one
 * transaction.
 */
using System.Globalization;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Dapper;

namespace ClipManager.Data;

/// <summary>
/// Note repository. Almost everything here is a thin SQL call over the notes, folders and tags tables.
/// </summary>
public sealed class NoteRepository : INoteRepository
{
    /// <summary>
    /// Source of a new open connection for each method; no connection is kept between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;

    /// <summary>List view: truncate the body, which is the one column that can get large.</summary>
    private const string ListColumns =
        """
        n.Id, n.FolderId, f.Name AS FolderName, f.Color AS FolderColor, n.Kind, n.Title, substr(n.Body, 1, 600) AS Body,
        n.ImagePath, n.ThumbnailPath, n.ImageWidth, n.ImageHeight, n.SourceItemId, n.IsPinned, n.IsFavorite,
        n.IsDeleted, n.DeletedAt, n.CreatedAt, n.UpdatedAt
        """;

    /// <summary>
    /// Same columns as ListColumns but with the whole body; only GetAsync uses it.
    /// </summary>
    private const string FullColumns =
        """
        n.Id, n.FolderId, f.Name AS FolderName, f.Color AS FolderColor, n.Kind, n.Title, n.Body,
        n.ImagePath, n.ThumbnailPath, n.ImageWidth, n.ImageHeight, n.SourceItemId, n.IsPinned, n.IsFavorite,
        n.IsDeleted, n.DeletedAt, n.CreatedAt, n.UpdatedAt
        """;

    /// <summary>
    /// LEFT JOIN keeps notes whose FolderId is NULL, which then come back with a null FolderName
    /// and FolderColor. CountAsync writes this same join out literally, so the n alias that the
    /// BuildWhere clauses depend on is present there too.
    /// </summary>
    private const string FromNotes = "FROM Notes n LEFT JOIN NoteFolders f ON f.Id = n.FolderId";

    public NoteRepository(SqliteConnectionFactory factory) => _factory = factory;

    // ----- folders ---------------------------------------------------------------------

    public async Task<IReadOnlyList<NoteFolder>> GetFoldersAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // Folders sort by SortOrder, and folders with equal SortOrder fall back to a
        // case-insensitive name order.
        var rows = await conn.QueryAsync<FolderRow>(new CommandDefinition(
            "SELECT Id, Name, Color, SortOrder, CreatedAt FROM NoteFolders ORDER BY SortOrder, Name COLLATE NOCASE",
            cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => r.ToModel()).ToList();
    }

    public async Task<NoteFolder?> GetFolderAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        var row = await conn.QuerySingleOrDefaultAsync<FolderRow>(new CommandDefinition(
            "SELECT Id, Name, Color, SortOrder, CreatedAt FROM NoteFolders WHERE Id=@id", new { id }, cancellationToken: ct))
            .ConfigureAwait(false);
        // Null when no folder has this id.
        return row?.ToModel();
    }

    public async Task<long> InsertFolderAsync(NoteFolder folder, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // last_insert_rowid runs in the same command on the same connection, so it returns the Id
        // just generated for this insert.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            INSERT INTO NoteFolders (Name, Color, SortOrder, CreatedAt) VALUES (@Name, @Color, @SortOrder, @createdAt);
            SELECT last_insert_rowid();
            """, new { folder.Name, folder.Color, folder.SortOrder, createdAt = Format(folder.CreatedAt) },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    public Task UpdateFolderAsync(long id, string name, string color, CancellationToken ct = default)
        => ExecAsync("UPDATE NoteFolders SET Name=@name, Color=@color WHERE Id=@id", new { id, name, color }, ct);

    public Task DeleteFolderAsync(long id, CancellationToken ct = default)
        => ExecAsync("DELETE FROM NoteFolders WHERE Id=@id", new { id }, ct);

    public async Task<bool> FolderNameExistsAsync(string name, long? excludingId, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // With excludingId null every folder is checked, as when creating one. With an id, that
        // folder is skipped, so renaming "Work" to "work" is not reported as a clash with itself.
        // The name comparison ignores case.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM NoteFolders WHERE Name=@name COLLATE NOCASE AND (@excludingId IS NULL OR Id<>@excludingId)",
            new { name, excludingId }, cancellationToken: ct)).ConfigureAwait(false);
        return count > 0;
    }

    public async Task<int> GetNextFolderSortOrderAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // COALESCE makes an empty table give 1; if the highest SortOrder is 4 the result is 5.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(MAX(SortOrder), 0) + 1 FROM NoteFolders", cancellationToken: ct)).ConfigureAwait(false);
    }

    // ----- notes -----------------------------------------------------------------------

    public async Task<long> InsertAsync(Note note, CancellationToken ct = default)
    {
        // Tags are normalized once, and this one list feeds both TagsText and the NoteTags rows,
        // so the two stay in agreement.
        var tags = NoteTags.NormalizeAll(note.Tags);
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // The note row and its tag rows commit together; if any insert throws, the transaction is
        // disposed without a commit and everything rolls back.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

        const string insert =
            """
            INSERT INTO Notes (FolderId, Kind, Title, Body, TagsText, ImagePath, ThumbnailPath, ImageWidth, ImageHeight, SourceItemId,
                IsPinned, IsFavorite, IsDeleted, DeletedAt, CreatedAt, UpdatedAt)
            VALUES (@FolderId, @kind, @Title, @Body, @tagsText, @ImagePath, @ThumbnailPath, @ImageWidth, @ImageHeight, @SourceItemId,
                @pinned, @favorite, 0, NULL, @createdAt, @updatedAt);
            SELECT last_insert_rowid();
            """;
        var id = await conn.ExecuteScalarAsync<long>(new CommandDefinition(insert, new
        {
            note.FolderId, kind = (int)note.Kind, note.Title, note.Body, tagsText = string.Join(' ', tags),
            note.ImagePath, note.ThumbnailPath, note.ImageWidth, note.ImageHeight, note.SourceItemId,
            pinned = note.IsPinned ? 1 : 0, favorite = note.IsFavorite ? 1 : 0,
            createdAt = Format(note.CreatedAt), updatedAt = Format(note.UpdatedAt)
        }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

        foreach (var tag in tags)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO NoteTags (NoteId, Tag) VALUES (@id, @tag)", new { id, tag }, transaction: tx, cancellationToken: ct))
                .ConfigureAwait(false);
        }
        // The id is returned only after the commit, so a caller never gets the id of a row that
        // was rolled back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return id;
    }

    public async Task<Note?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // Uses FullColumns, so the single-note view gets the whole body instead of the
        // 600-character list cut.
        var row = await conn.QuerySingleOrDefaultAsync<NoteRow>(new CommandDefinition($"SELECT {FullColumns} {FromNotes} WHERE n.Id=@id", new { id },
            cancellationToken: ct)).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }
        var note = row.ToModel();
        var tags = await LoadTagsAsync(conn, [id], ct).ConfigureAwait(false);
        // A note with no tag rows has no key in the dictionary and gets an empty list.
        note.Tags = tags.GetValueOrDefault(id) ?? [];
        return note;
    }

    public async Task<IReadOnlyList<Note>> QueryAsync(NoteQuery query, CancellationToken ct = default)
    {
        var (where, parameters) = BuildWhere(query);
        // A Take of zero or less means no limit, passed as int.MaxValue because LIMIT always needs
        // a value. Skip is used as given.
        parameters.Add("take", query.Take <= 0 ? int.MaxValue : query.Take);
        parameters.Add("skip", query.Skip);
        // Trash lists the most recently deleted notes first; every other scope puts pinned notes
        // first and then the most recently updated.
        var order = query.Scope == NoteScope.Trash ? "n.DeletedAt DESC" : "n.IsPinned DESC, n.UpdatedAt DESC";

        // n.Id DESC is always the last sort key, so rows with equal timestamps keep a fixed order
        // and paging with OFFSET neither repeats nor skips them.
        var sql = $"SELECT {ListColumns} {FromNotes} WHERE {where} ORDER BY {order}, n.Id DESC LIMIT @take OFFSET @skip";
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<NoteRow>(new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false);
        var notes = rows.Select(r => r.ToModel()).ToList();
        // The tag query is skipped when the page is empty, which also avoids an IN with no values.
        if (notes.Count > 0)
        {
            var tags = await LoadTagsAsync(conn, notes.Select(n => n.Id).ToList(), ct).ConfigureAwait(false);
            foreach (var note in notes)
            {
                note.Tags = tags.GetValueOrDefault(note.Id) ?? [];
            }
        }
        return notes;
    }

    public async Task<int> CountAsync(NoteQuery query, CancellationToken ct = default)
    {
        var (where, parameters) = BuildWhere(query);
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // No LIMIT or OFFSET here, so the count covers every matching note, not one page.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            $"SELECT COUNT(*) FROM Notes n LEFT JOIN NoteFolders f ON f.Id = n.FolderId WHERE {where}", parameters,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    private static async Task<Dictionary<long, IReadOnlyList<string>>> LoadTagsAsync(
        Microsoft.Data.Sqlite.SqliteConnection conn, IReadOnlyList<long> ids, CancellationToken ct)
    {
        // Dapper expands IN @ids into one parameter per id. Rows come back sorted by tag, ignoring
        // case, and GroupBy keeps that order inside each note's group.
        var rows = await conn.QueryAsync<(long NoteId, string Tag)>(new CommandDefinition(
            "SELECT NoteId, Tag FROM NoteTags WHERE NoteId IN @ids ORDER BY Tag COLLATE NOCASE", new { ids },
            cancellationToken: ct)).ConfigureAwait(false);
        // Notes without any tag rows get no entry, so callers fall back to an empty list.
        return rows.GroupBy(r => r.NoteId).ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(r => r.Tag).ToList());
    }

    /// <summary>
    /// Translates a <see cref="NoteQuery"/> into a WHERE clause + parameters. Search goes to the
    /// FTS index once there are 3+ characters; shorter fragments fall back to LIKE.
    /// </summary>
    private static (string Where, DynamicParameters Parameters) BuildWhere(NoteQuery q)
    {
        var p = new DynamicParameters();
        // The scope clause always comes first. Any scope other than Trash excludes deleted notes,
        // and the default arm covers every scope not listed.
        var clauses = new List<string>
        {
            q.Scope switch
            {
                NoteScope.Trash => "n.IsDeleted=1",
                NoteScope.Pinned => "n.IsDeleted=0 AND n.IsPinned=1",
                NoteScope.Favorites => "n.IsDeleted=0 AND n.IsFavorite=1",
                NoteScope.Unfiled => "n.IsDeleted=0 AND n.FolderId IS NULL",
                NoteScope.Folder => "n.IsDeleted=0 AND n.FolderId=@folderId",
                _ => "n.IsDeleted=0"
            }
        };
        // @folderId is added only for Folder scope, because only that clause refers to it.
        if (q.Scope == NoteScope.Folder)
        {
            p.Add("folderId", q.FolderId);
        }

        if (!string.IsNullOrWhiteSpace(q.Tag))
        {
            clauses.Add("EXISTS (SELECT 1 FROM NoteTags t WHERE t.NoteId=n.Id AND t.Tag=@tag COLLATE NOCASE)");
            p.Add("tag", q.Tag.Trim());
        }

        // A search of only whitespace trims to empty and adds no clause.
        var term = q.Search?.Trim();
        if (!string.IsNullOrEmpty(term))
        {
            var folderMatch = "n.FolderId IN (SELECT Id FROM NoteFolders WHERE Name LIKE @like ESCAPE '\\')";
            // The backslash is escaped first, so the escapes added for % and _ are not doubled.
            // These wildcards then match literally: "50%_" becomes "%50\%\_%".
            p.Add("like", "%" + term.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%");
            if (term.Length >= 3)
            {
                // A note also matches on the name of its folder, so typing a folder name
                // surfaces everything in it.
                clauses.Add("(n.Id IN (SELECT rowid FROM Notes_fts WHERE Notes_fts MATCH @match) OR " + folderMatch + ")");
                // The term is wrapped in double quotes with inner quotes doubled, so FTS reads it
                // as one phrase and not as query syntax; ab"c becomes "ab""c".
                p.Add("match", "\"" + term.Replace("\"", "\"\"") + "\"");
            }
            else
            {
                // Terms of one or two characters use substring LIKE over title, body, tag text and
                // folder name; "ab" matches any of them that contain ab.
                clauses.Add("(n.Title LIKE @like ESCAPE '\\' OR n.Body LIKE @like ESCAPE '\\' OR n.TagsText LIKE @like ESCAPE '\\' OR " + folderMatch + ")");
            }
        }

        // All clauses must hold, so scope, tag and search filters narrow one another.
        return (string.Join(" AND ", clauses), p);
    }

    /// <summary>
    /// Editing the content also moves UpdatedAt, which lifts the note in the default list order.
    /// </summary>
    public Task UpdateContentAsync(long id, string title, string body, DateTimeOffset now, CancellationToken ct = default)
        => ExecAsync("UPDATE Notes SET Title=@title, Body=@body, UpdatedAt=@now WHERE Id=@id",
            new { id, title, body, now = Format(now) }, ct);

    public Task SetFolderAsync(long id, long? folderId, DateTimeOffset now, CancellationToken ct = default)
        => ExecAsync("UPDATE Notes SET FolderId=@folderId, UpdatedAt=@now WHERE Id=@id",
            new { id, folderId, now = Format(now) }, ct);

    /// <summary>
    /// Only IsPinned changes and UpdatedAt is left as it is.
    /// </summary>
    public Task SetPinnedAsync(long id, bool pinned, DateTimeOffset now, CancellationToken ct = default)
        => ExecAsync("UPDATE Notes SET IsPinned=@pinned WHERE Id=@id", new { id, pinned = pinned ? 1 : 0 }, ct);

    public Task SetFavoriteAsync(long id, bool favorite, DateTimeOffset now, CancellationToken ct = default)
        => ExecAsync("UPDATE Notes SET IsFavorite=@favorite WHERE Id=@id", new { id, favorite = favorite ? 1 : 0 }, ct);

    /// <summary>
    /// Replaces the whole tag set: the old rows are deleted, the given tags are inserted as passed
    /// in, and TagsText is rewritten, all in one transaction.
    /// </summary>
    public async Task SetTagsAsync(long id, IReadOnlyList<string> tags, DateTimeOffset now, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM NoteTags WHERE NoteId=@id", new { id }, transaction: tx,
            cancellationToken: ct)).ConfigureAwait(false);
        foreach (var tag in tags)
        {
            await conn.ExecuteAsync(new CommandDefinition("INSERT INTO NoteTags (NoteId, Tag) VALUES (@id, @tag)",
                new { id, tag }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
        }
        await conn.ExecuteAsync(new CommandDefinition("UPDATE Notes SET TagsText=@text, UpdatedAt=@now WHERE Id=@id",
            new { id, text = string.Join(' ', tags), now = Format(now) }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting stamps DeletedAt with now; restoring sets IsDeleted to 0 and clears DeletedAt to
    /// NULL.
    /// </summary>
    public Task SetDeletedAsync(long id, bool deleted, DateTimeOffset now, CancellationToken ct = default)
        => ExecAsync("UPDATE Notes SET IsDeleted=@deleted, DeletedAt=@deletedAt WHERE Id=@id",
            new { id, deleted = deleted ? 1 : 0, deletedAt = deleted ? Format(now) : null }, ct);

    /// <summary>
    /// With a null cutoff every trashed note is returned; otherwise only notes deleted before it.
    /// The text comparison works because Format writes UTC round-trip strings that sort in time
    /// order. No tags are attached to these notes.
    /// </summary>
    public async Task<IReadOnlyList<Note>> GetTrashedAsync(DateTimeOffset? cutoff, CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<NoteRow>(new CommandDefinition(
            $"SELECT {ListColumns} {FromNotes} WHERE n.IsDeleted=1 AND (@cutoff IS NULL OR n.DeletedAt<@cutoff)",
            new { cutoff = cutoff is null ? null : Format(cutoff.Value) }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => r.ToModel()).ToList();
    }

    public async Task DeleteAsync(IReadOnlyList<long> ids, CancellationToken ct = default)
    {
        // An empty list returns early, without opening a connection or building an empty IN.
        if (ids.Count == 0)
        {
            return;
        }
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM Notes WHERE Id IN @ids", new { ids }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task<NoteCounts> GetCountsAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // One pass over Notes gives every total. COALESCE turns the NULL that SUM gives on an
        // empty table into 0.
        var row = await conn.QuerySingleAsync<(long Total, long Pinned, long Fav, long Unfiled, long Trash)>(new CommandDefinition(
            """
            SELECT
                COALESCE(SUM(CASE WHEN IsDeleted=0 THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=0 AND IsPinned=1 THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=0 AND IsFavorite=1 THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=0 AND FolderId IS NULL THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=1 THEN 1 ELSE 0 END), 0)
            FROM Notes
            """, cancellationToken: ct)).ConfigureAwait(false);
        // Counts live notes per folder. A folder with no live notes has no key in the dictionary.
        var byFolder = await conn.QueryAsync<(long FolderId, int Count)>(new CommandDefinition(
            "SELECT FolderId, COUNT(*) FROM Notes WHERE IsDeleted=0 AND FolderId IS NOT NULL GROUP BY FolderId",
            cancellationToken: ct)).ConfigureAwait(false);
        return new NoteCounts((int)row.Total, (int)row.Pinned, (int)row.Fav, (int)row.Unfiled, (int)row.Trash,
            byFolder.ToDictionary(r => r.FolderId, r => r.Count));
    }

    public async Task<IReadOnlyList<TagCount>> GetTagsAsync(CancellationToken ct = default)
    {
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        // Only tags on notes that are not deleted are counted. GROUP BY compares tags as stored,
        // while the order is highest count first and then the tag ignoring case.
        var rows = await conn.QueryAsync<(string Tag, int Count)>(new CommandDefinition(
            """
            SELECT t.Tag, COUNT(*) AS Count
            FROM NoteTags t JOIN Notes n ON n.Id = t.NoteId
            WHERE n.IsDeleted = 0
            GROUP BY t.Tag
            ORDER BY Count DESC, t.Tag COLLATE NOCASE
            """, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => new TagCount(r.Tag, r.Count)).ToList();
    }

    // ----- helpers ---------------------------------------------------------------------

    private async Task ExecAsync(string sql, object param, CancellationToken ct)
    {
        // Opens a connection just for this one statement and closes it when the statement
        // finishes.
        await using var conn = await _factory.OpenAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(sql, param, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// The value is converted to UTC before the "O" format, so every stored timestamp ends in Z,
    /// has the same width, and sorts by time as text.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads back the Z that Format writes, so the value keeps its UTC meaning.
    /// </summary>
    private static DateTimeOffset Parse(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Mirrors a NoteFolders row. CreatedAt stays text until ToModel parses it.
    /// </summary>
    private sealed class FolderRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Color { get; set; } = "";
        public int SortOrder { get; set; }
        public string CreatedAt { get; set; } = "";

        public NoteFolder ToModel() => new()
        {
            Id = Id, Name = Name, Color = Color, SortOrder = SortOrder, CreatedAt = Parse(CreatedAt)
        };
    }

    /// <summary>
    /// Mirrors a row from ListColumns or FullColumns. The flags are long because SQLite returns
    /// integers, and any nonzero value counts as true.
    /// </summary>
    private sealed class NoteRow
    {
        public long Id { get; set; }
        public long? FolderId { get; set; }
        public string? FolderName { get; set; }
        public string? FolderColor { get; set; }
        public int Kind { get; set; }
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string? ImagePath { get; set; }
        public string? ThumbnailPath { get; set; }
        public int? ImageWidth { get; set; }
        public int? ImageHeight { get; set; }
        public long? SourceItemId { get; set; }
        public long IsPinned { get; set; }
        public long IsFavorite { get; set; }
        public long IsDeleted { get; set; }
        public string? DeletedAt { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";

        /// <summary>
        /// Kind is cast from its stored int to NoteKind, and a null DeletedAt stays null instead of
        /// being parsed.
        /// </summary>
        public Note ToModel() => new()
        {
            Id = Id, FolderId = FolderId, FolderName = FolderName, FolderColor = FolderColor,
            Kind = (NoteKind)Kind, Title = Title, Body = Body, ImagePath = ImagePath,
            ThumbnailPath = ThumbnailPath, ImageWidth = ImageWidth, ImageHeight = ImageHeight,
            SourceItemId = SourceItemId, IsPinned = IsPinned != 0, IsFavorite = IsFavorite != 0,
            IsDeleted = IsDeleted != 0, DeletedAt = DeletedAt is null ? null : Parse(DeletedAt),
            CreatedAt = Parse(CreatedAt), UpdatedAt = Parse(UpdatedAt)
        };
    }
}
