/*
 * Stores clipboard history items in SQLite through Dapper, and each query opens its own connection
 * from the factory and disposes it before returning. Values cross the database boundary through
 * the private ItemRow class, which turns enums into integers, flags into 0/1 and timestamps into
 * UTC round-trip strings, then maps rows back into ClipboardItem. Listing and counting share
 * BuildWhere, so a page and its total use the same scope, type, date and search filters.
 * Maintenance reads return only ids and file paths, plus size for the oldest-first read, so a
 * caller can remove the files and pass the ids to DeleteManyAsync.
 */
using System.Globalization;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Dapper;

namespace ClipManager.Data;

public sealed class ClipboardRepository : IClipboardRepository
{
    /// <summary>
    /// The only field, so the repository holds no open connection or other state between calls.
    /// </summary>
    private readonly SqliteConnectionFactory factory;

    // Итоговая выборка карточки: имя категории подтягивается одним JOIN'ом (избегаем N+1).
    private const string AllColumns = """
        i.Id, i.Type, i.Title, i.TextContent, i.PreviewText, i.ImagePath, i.ThumbnailPath, i.ImageWidth, i.ImageHeight, i.ContentHash,
        i.CreatedAt, i.UpdatedAt, i.LastCopiedAt, i.LastUsedAt, i.UseCount, i.CategoryId, c.Name AS CategoryName,
        i.IsPinned, i.IsFavorite, i.IsArchived, i.IsDeleted, i.DeletedAt, i.IsEdited, i.SourceApplication, i.SourceProcess,
        i.SourceProcessPath, i.SourceWindowTitle, i.ContentSize, i.MimeType, i.Language
        """;

    // Список без полного текста (TextContent): он может быть огромным, а для превью в списке достаточно PreviewText.
    // TextContent читается отдельно через GetAsync, только когда нужно работать с содержимым.
    private const string ListColumns = """
        i.Id, i.Type, i.Title, NULL AS TextContent, i.PreviewText, i.ImagePath, i.ThumbnailPath, i.ImageWidth, i.ImageHeight, i.ContentHash,
        i.CreatedAt, i.UpdatedAt, i.LastCopiedAt, i.LastUsedAt, i.UseCount, i.CategoryId, c.Name AS CategoryName,
        i.IsPinned, i.IsFavorite, i.IsArchived, i.IsDeleted, i.DeletedAt, i.IsEdited, i.SourceApplication, i.SourceProcess,
        i.SourceProcessPath, i.SourceWindowTitle, i.ContentSize, i.MimeType, i.Language
        """;

    /// <summary>
    /// LEFT JOIN keeps items whose CategoryId is null or has no matching category row; CategoryName
    /// is then null.
    /// </summary>
    private const string FromItems = "FROM ClipboardItems i LEFT JOIN Categories c ON c.Id = i.CategoryId";

    private const string DiscardableFilter = "IsDeleted=0 AND CategoryId IS NULL AND IsPinned=0 AND IsFavorite=0";

    public ClipboardRepository(SqliteConnectionFactory factory) => this.factory = factory;

    /// <summary>
    /// The column list leaves out Id, so SQLite assigns the key; both statements run in one command
    /// on the same connection, which is why last_insert_rowid() returns the row just inserted.
    /// </summary>
    public async Task<long> InsertAsync(ClipboardItem item, CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        const string sql = """
            INSERT INTO ClipboardItems (Type, Title, TextContent, PreviewText, ImagePath, ThumbnailPath, ImageWidth, ImageHeight,
                ContentHash, CreatedAt, UpdatedAt, LastCopiedAt, LastUsedAt, UseCount, CategoryId, IsPinned, IsFavorite,
                IsArchived, IsDeleted, DeletedAt, IsEdited, SourceApplication, SourceProcess, SourceProcessPath,
                SourceWindowTitle, ContentSize, MimeType)
            VALUES (@Type, @Title, @TextContent, @PreviewText, @ImagePath, @ThumbnailPath, @ImageWidth, @ImageHeight,
                @ContentHash, @CreatedAt, @UpdatedAt, @LastCopiedAt, @LastUsedAt, @UseCount, @CategoryId, @IsPinned, @IsFavorite,
                @IsArchived, @IsDeleted, @DeletedAt, @IsEdited, @SourceApplication, @SourceProcess, @SourceProcessPath,
                @SourceWindowTitle, @ContentSize, @MimeType);
            SELECT last_insert_rowid();
            """;
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, ItemRow.From(item), cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the full TextContent, unlike the list queries, and returns null when no row has that
    /// id.
    /// </summary>
    public async Task<ClipboardItem?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        const string sql = $"SELECT {AllColumns} {FromItems} WHERE i.Id=@id";
        var row = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(sql, new { id }, cancellationToken: ct))
            .ConfigureAwait(false);
        return row?.ToModel();
    }

    /// <summary>
    /// Trashed items never match; if several live items share the hash, the most recently copied
    /// one wins. The result carries a null TextContent because it uses ListColumns.
    /// </summary>
    public async Task<ClipboardItem?> FindByHashAsync(string contentHash, CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        const string sql = $"SELECT {ListColumns} {FromItems} WHERE i.ContentHash=@contentHash AND i.IsDeleted=0 ORDER BY i.LastCopiedAt DESC LIMIT 1";
        var row = await conn.QueryFirstOrDefaultAsync<ItemRow>(new CommandDefinition(sql, new { contentHash }, cancellationToken: ct))
            .ConfigureAwait(false);
        return row?.ToModel();
    }

    /// <summary>
    /// A Take of zero or less means no limit: Take=0 becomes LIMIT 2147483647, and Skip still
    /// applies as OFFSET.
    /// </summary>
    public async Task<IReadOnlyList<ClipboardItem>> QueryAsync(ItemQuery query, CancellationToken ct = default)
    {
        var (where, parameters) = BuildWhere(query);
        parameters.Add("take", query.Take <= 0 ? int.MaxValue : query.Take);
        parameters.Add("skip", query.Skip);
        // Pinned items float to the top only in the All scope and only when PinnedFirst is set;
        // Trash sorts by deletion time and every other scope by last copy.
        var order = query.Scope switch
        {
            ItemScope.All => query.PinnedFirst ? "i.IsPinned DESC, i.LastCopiedAt DESC" : "i.LastCopiedAt DESC",
            ItemScope.Trash => "i.DeletedAt DESC",
            _ => "i.LastCopiedAt DESC",
        };
        // The trailing i.Id DESC breaks ties between equal timestamps, so consecutive pages
        // neither repeat nor skip rows. Only fixed SQL fragments are interpolated here; every
        // value from the query travels as a parameter.
        var sql = $"SELECT {ListColumns} {FromItems} WHERE {where} ORDER BY {order}, i.Id DESC LIMIT @take OFFSET @skip";
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<ItemRow>(new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(r => r.ToModel()).ToList();
    }

    /// <summary>
    /// Uses the same WHERE as QueryAsync, so the count equals the number of rows that query would
    /// return with no Skip or Take.
    /// </summary>
    public async Task<int> CountAsync(ItemQuery query, CancellationToken ct = default)
    {
        var (where, parameters) = BuildWhere(query);
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // The join is kept so the WHERE fragment runs against the same i and c aliases as in
        // QueryAsync.
        var sql = $"SELECT COUNT(*) FROM ClipboardItems i LEFT JOIN Categories c ON c.Id = i.CategoryId WHERE {where}";
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(sql, parameters, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<NavigationCounts> GetNavigationCountsAsync(CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // One scan with conditional sums yields all four counts. SUM over an empty table is NULL,
        // so COALESCE turns each into 0.
        const string sql = """
            SELECT
                COALESCE(SUM(CASE WHEN IsDeleted=0 THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=0 AND IsFavorite=1 THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=0 AND IsPinned=1 THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN IsDeleted=1 THEN 1 ELSE 0 END), 0)
            FROM ClipboardItems
            """;
        // SQLite returns integer aggregates as 64-bit values, hence the long tuple that is
        // narrowed to int below.
        var (all, favorites, pinned, trash) = await conn
            .QuerySingleAsync<(long All, long Favorites, long Pinned, long Trash)>(new CommandDefinition(sql, cancellationToken: ct))
            .ConfigureAwait(false);
        return new NavigationCounts((int)all, (int)favorites, (int)pinned, (int)trash);
    }

    /// <summary>
    /// Builds the AND-joined filter plus its parameters. The scope condition is always added first,
    /// so the result is never empty and can follow WHERE directly.
    /// </summary>
    private static (string Where, DynamicParameters Parameters) BuildWhere(ItemQuery q)
    {
        var parameters = new DynamicParameters();
        var conditions = new List<string>();

        // The default arm covers the All scope and any other value: every item that is not in the
        // trash.
        conditions.Add(q.Scope switch
        {
            ItemScope.Trash => "i.IsDeleted=1",
            ItemScope.Favorites => "i.IsDeleted=0 AND i.IsFavorite=1",
            ItemScope.Pinned => "i.IsDeleted=0 AND i.IsPinned=1",
            ItemScope.Category => "i.IsDeleted=0 AND i.CategoryId=@categoryId",
            _ => "i.IsDeleted=0",
        });
        // The parameter is bound only here because only the Category fragment refers to
        // @categoryId.
        if (q.Scope == ItemScope.Category)
        {
            parameters.Add("categoryId", q.CategoryId);
        }

        if (q.Type is { } type)
        {
            conditions.Add("i.Type=@type");
            parameters.Add("type", (int)type);
        }

        // The comparison is on strings. It holds because both the column and @since come from
        // ItemRow.Format, which gives fixed-width UTC text.
        if (q.Since is { } since)
        {
            conditions.Add("i.LastCopiedAt>=@since");
            parameters.Add("since", ItemRow.Format(since));
        }

        // A search that is null, empty or only whitespace adds no condition.
        var search = q.Search?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            // Имя категории — в обоих режимах (FTS и LIKE). Подзапрос вместо JOIN: безопасно для FTS-выборки.
            const string categoryMatch = "i.CategoryId IN (SELECT Id FROM Categories WHERE Name LIKE @like ESCAPE '\\')";
            // Backslashes are escaped first so the escapes added for % and _ are not doubled
            // again. For example, 50%_a becomes %50\%\_a% and matches those characters literally.
            parameters.Add("like", "%" + search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            // Terms of three or more characters go to the full-text index, so "abc" uses MATCH
            // while "ab" falls back to LIKE over Title, PreviewText and SourceApplication. Both
            // branches also match on category name.
            if (search.Length >= 3)
            {
                conditions.Add("(i.Id IN (SELECT rowid FROM ClipboardItems_fts WHERE ClipboardItems_fts MATCH @match) OR " + categoryMatch + ")");
                // The term is wrapped in double quotes with inner quotes doubled, so the input is
                // read as a single quoted string rather than as full-text query operators.
                parameters.Add("match", "\"" + search.Replace("\"", "\"\"") + "\"");
            }
            else
            {
                conditions.Add("(i.Title LIKE @like ESCAPE '\\' OR i.PreviewText LIKE @like ESCAPE '\\' OR i.SourceApplication LIKE @like ESCAPE '\\' OR " + categoryMatch + ")");
            }
        }

        // Joined with AND, so each extra filter narrows the scope result.
        return (string.Join(" AND ", conditions), parameters);
    }

    // Изменения с колонками DateTimeOffset параметризуются строкой: она же сравнивается с @since/@before, чтобы полагаться
    // на единый нормализованный формат ("O" в UTC).
    public Task TouchAsync(long id, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET LastCopiedAt=@now WHERE Id=@id", new { id, now = ItemRow.Format(now) }, ct);

    /// <summary>
    /// Refreshes UpdatedAt, unlike TouchAsync, which moves only LastCopiedAt.
    /// </summary>
    public Task UpdateTitleAsync(long id, string? title, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET Title=@title, UpdatedAt=@now WHERE Id=@id", new { id, title, now = ItemRow.Format(now) }, ct);

    /// <summary>
    /// Changes only Language; UpdatedAt stays as it was.
    /// </summary>
    public Task UpdateLanguageAsync(long id, string? language, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET Language=@language WHERE Id=@id", new { id, language }, ct);

    /// <summary>
    /// A null categoryId clears the category, and the item joins the discardable sets again unless
    /// it is pinned or a favorite.
    /// </summary>
    public Task SetCategoryAsync(long id, long? categoryId, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET CategoryId=@categoryId, UpdatedAt=@now WHERE Id=@id",
            new { id, categoryId, now = ItemRow.Format(now) }, ct);

    /// <summary>
    /// A pinned item is left out of every discardable read below.
    /// </summary>
    public Task SetPinnedAsync(long id, bool pinned, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET IsPinned=@pinned, UpdatedAt=@now WHERE Id=@id", new { id, pinned, now = ItemRow.Format(now) }, ct);

    /// <summary>
    /// Favorites are also left out of the discardable reads.
    /// </summary>
    public Task SetFavoriteAsync(long id, bool favorite, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET IsFavorite=@favorite, UpdatedAt=@now WHERE Id=@id", new { id, favorite, now = ItemRow.Format(now) }, ct);

    /// <summary>
    /// UseCount is incremented inside the UPDATE rather than read and written back, so each call
    /// adds exactly one.
    /// </summary>
    public Task MarkUsedAsync(long id, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET LastUsedAt=@now, UseCount=UseCount+1 WHERE Id=@id", new { id, now = ItemRow.Format(now) }, ct);

    // Обновление текста карточки (пользователь правит сохранённую запись): хэш пересчитывается, чтобы дедупликация
    // видела новое содержимое; IsEdited помечает вмешательство пользователя в историю. Запрос — только для Type=0.
    public Task UpdateTextAsync(long id, string text, string preview, long size, string hash, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("""
            UPDATE ClipboardItems
            SET TextContent=@text, PreviewText=@preview, ContentSize=@size, ContentHash=@hash, IsEdited=1, UpdatedAt=@now
            WHERE Id=@id AND Type=0
            """, new { id, text, preview, size, hash, now = ItemRow.Format(now) }, ct);

    /// <summary>
    /// Deleting stamps DeletedAt, which GetExpiredTrashAsync compares against later. Restoring sets
    /// it back to null, so a restored item carries no stale deletion time.
    /// </summary>
    public Task SetDeletedAsync(long id, bool deleted, DateTimeOffset now, CancellationToken ct = default) =>
        ExecAsync("UPDATE ClipboardItems SET IsDeleted=@deleted, DeletedAt=@at, UpdatedAt=@now WHERE Id=@id",
            new { id, deleted, at = deleted ? ItemRow.Format(now) : null, now = ItemRow.Format(now) }, ct);

    // Обслуживание (чистка/компактизация) не предназначено для параллельного запуска с upsert по тому же хэшу:
    // SELECT-и и последующие DELETE-ы идут на разных соединениях и не образуют общий снимок.
    // Не запускать его параллельно с вставкой позиций.
    public async Task<ItemFileRefs?> GetFileRefsAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // Trashed rows are included. Returns null when the id does not exist.
        const string sql = "SELECT Id, ImagePath, ThumbnailPath FROM ClipboardItems WHERE Id=@id";
        return await conn.QuerySingleOrDefaultAsync<ItemFileRefs>(new CommandDefinition(sql, new { id }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every trashed item regardless of age, for emptying the whole trash.
    /// </summary>
    public Task<IReadOnlyList<ItemFileRefs>> GetTrashedFileRefsAsync(CancellationToken ct = default) =>
        QueryRefsAsync("SELECT Id, ImagePath, ThumbnailPath FROM ClipboardItems WHERE IsDeleted=1", null, ct);

    /// <summary>
    /// DeletedAt is compared as text against a string made by the same Format, so lexical order
    /// matches time order.
    /// </summary>
    public Task<IReadOnlyList<ItemFileRefs>> GetExpiredTrashAsync(DateTimeOffset olderThan, CancellationToken ct = default) =>
        QueryRefsAsync(
            "SELECT Id, ImagePath, ThumbnailPath FROM ClipboardItems WHERE IsDeleted=1 AND DeletedAt < @before",
            new { before = ItemRow.Format(olderThan) }, ct);

    /// <summary>
    /// In SQLite a negative LIMIT means no upper bound, so this returns every discardable item
    /// after the newest keep. For example, keep=100 with 130 discardable rows returns the 30
    /// oldest.
    /// </summary>
    public Task<IReadOnlyList<ItemFileRefs>> GetExcessDiscardableAsync(int keep, CancellationToken ct = default) =>
        QueryRefsAsync("""
            SELECT Id, ImagePath, ThumbnailPath FROM ClipboardItems
            WHERE IsDeleted=0 AND CategoryId IS NULL AND IsPinned=0 AND IsFavorite=0
            ORDER BY LastCopiedAt DESC, Id DESC
            LIMIT -1 OFFSET @keep
            """, new { keep }, ct);

    /// <summary>
    /// Age is measured by LastCopiedAt, so an item copied again recently survives even if it was
    /// created long ago.
    /// </summary>
    public Task<IReadOnlyList<ItemFileRefs>> GetOldDiscardableAsync(DateTimeOffset olderThan, CancellationToken ct = default) =>
        QueryRefsAsync(
            "SELECT Id, ImagePath, ThumbnailPath FROM ClipboardItems WHERE IsDeleted=0 AND CategoryId IS NULL AND IsPinned=0 AND IsFavorite=0 AND LastCopiedAt < @before",
            new { before = ItemRow.Format(olderThan) }, ct);

    /// <summary>
    /// Returns every discardable item: not deleted, uncategorised, unpinned and not a favorite.
    /// </summary>
    public Task<IReadOnlyList<ItemFileRefs>> GetAllDiscardableAsync(CancellationToken ct = default) =>
        QueryRefsAsync(
            "SELECT Id, ImagePath, ThumbnailPath FROM ClipboardItems WHERE IsDeleted=0 AND CategoryId IS NULL AND IsPinned=0 AND IsFavorite=0",
            null, ct);

    public async Task<IReadOnlyList<SizedFileRefs>> GetOldestDiscardableAsync(int take, CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // Oldest first with ContentSize, so a caller can free items in batches of take until a
        // size budget is met; the same tie-break on Id keeps batches in a stable order.
        const string sql = """
            SELECT Id, ImagePath, ThumbnailPath, ContentSize FROM ClipboardItems
            WHERE IsDeleted=0 AND CategoryId IS NULL AND IsPinned=0 AND IsFavorite=0
            ORDER BY LastCopiedAt ASC, Id ASC
            LIMIT @take
            """;
        var rows = await conn.QueryAsync<SizedFileRefs>(new CommandDefinition(sql, new { take }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<long> GetTotalContentSizeAsync(CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // Sums ContentSize over all rows, trashed ones included, and returns 0 for an empty table.
        return await conn.ExecuteScalarAsync<long>(
            new CommandDefinition("SELECT COALESCE(SUM(ContentSize), 0) FROM ClipboardItems", cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared reader for the file-reference queries; ToList materialises the rows before the
    /// connection is disposed.
    /// </summary>
    private async Task<IReadOnlyList<ItemFileRefs>> QueryRefsAsync(string sql, object? param, CancellationToken ct)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync<ItemFileRefs>(new CommandDefinition(sql, param, cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task DeleteManyAsync(IReadOnlyCollection<long> ids, CancellationToken ct = default)
    {
        // An empty id list returns without opening a connection.
        if (ids.Count == 0)
        {
            return;
        }
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // Dapper runs the DELETE once per id inside this transaction. If any delete fails or is
        // cancelled before commit, disposing the transaction leaves every row in place.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition("DELETE FROM ClipboardItems WHERE Id=@id", ids.Select(id => new { id }), tx, cancellationToken: ct))
            .ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts every row with this ImagePath, trashed ones included, but looks only at
    /// ClipboardItems and only at ImagePath, not ThumbnailPath.
    /// </summary>
    public async Task<bool> IsImageReferencedAsync(string imagePath, CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        var count = await conn.ExecuteScalarAsync<long>(
            new CommandDefinition("SELECT COUNT(*) FROM ClipboardItems WHERE ImagePath=@imagePath", new { imagePath }, cancellationToken: ct)).ConfigureAwait(false);
        return count > 0;
    }

    public async Task<IReadOnlySet<string>> GetReferencedImageFilesAsync(CancellationToken ct = default)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        // Collects paths from both ClipboardItems and Notes. A row whose ImagePath is null is
        // skipped even if it has a thumbnail.
        const string sql = """
            SELECT ImagePath, ThumbnailPath FROM ClipboardItems WHERE ImagePath IS NOT NULL
            UNION ALL
            SELECT ImagePath, ThumbnailPath FROM Notes WHERE ImagePath IS NOT NULL
            """;
        var rows = await conn.QueryAsync<(string? ImagePath, string? ThumbnailPath)>(new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false);
        // OrdinalIgnoreCase makes paths that differ only in letter case count as the same file.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (imagePath, thumbnailPath) in rows)
        {
            if (imagePath is not null)
            {
                set.Add(imagePath);
            }
            if (thumbnailPath is not null)
            {
                set.Add(thumbnailPath);
            }
        }
        return set;
    }

    /// <summary>
    /// Shared writer for the single-statement updates. The affected row count is discarded, so an
    /// update for a missing id does nothing and reports nothing.
    /// </summary>
    private async Task ExecAsync(string sql, object param, CancellationToken ct)
    {
        await using var conn = await factory.OpenAsync(ct).ConfigureAwait(false);
        await conn.ExecuteAsync(new CommandDefinition(sql, param, cancellationToken: ct)).ConfigureAwait(false);
    }

    // Строка таблицы: anemic-сущность только для Dapper (маппинг колонок). Время храним строкой ISO 8601 ("O", в UTC):
    // единый формат, который одинаково сортируется лексикографически и сравнивается с @since/@before.
    private sealed class ItemRow
    {
        public long Id { get; set; }
        public int Type { get; set; }
        public string? Title { get; set; }
        public string? TextContent { get; set; }
        public string? PreviewText { get; set; }
        public string? ImagePath { get; set; }
        public string? ThumbnailPath { get; set; }
        public int? ImageWidth { get; set; }
        public int? ImageHeight { get; set; }
        /// <summary>
        /// Defaults to an empty string because the column is read as non-null and Dapper leaves the
        /// default when no value is assigned.
        /// </summary>
        public string ContentHash { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string LastCopiedAt { get; set; } = "";
        public string? LastUsedAt { get; set; }
        public int UseCount { get; set; }
        public long? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        /// <summary>
        /// Flags are held as long because SQLite reads integers as 64-bit values. ToModel treats
        /// any nonzero value as true.
        /// </summary>
        public long IsPinned { get; set; }
        public long IsFavorite { get; set; }
        public long IsArchived { get; set; }
        public long IsDeleted { get; set; }
        public string? DeletedAt { get; set; }
        public long IsEdited { get; set; }
        public string? SourceApplication { get; set; }
        public string? SourceProcess { get; set; }
        public string? SourceProcessPath { get; set; }
        public string? SourceWindowTitle { get; set; }
        public long ContentSize { get; set; }
        public string? MimeType { get; set; }
        public string? Language { get; set; }

        /// <summary>
        /// Converts to UTC before formatting, so values with different offsets for the same instant
        /// produce the same string, ending in Z with seven fractional digits.
        /// </summary>
        public static string Format(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

        /// <summary>
        /// RoundtripKind reads the trailing Z as UTC, so each parsed value comes back with a zero
        /// offset.
        /// </summary>
        private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>
        /// Id is copied, but InsertAsync does not use it because its column list omits Id.
        /// </summary>
        public static ItemRow From(ClipboardItem i) => new()
        {
            Id = i.Id,
            Type = (int)i.Type,
            Title = i.Title,
            TextContent = i.TextContent,
            PreviewText = i.PreviewText,
            ImagePath = i.ImagePath,
            ThumbnailPath = i.ThumbnailPath,
            ImageWidth = i.ImageWidth,
            ImageHeight = i.ImageHeight,
            ContentHash = i.ContentHash,
            CreatedAt = Format(i.CreatedAt),
            UpdatedAt = Format(i.UpdatedAt),
            LastCopiedAt = Format(i.LastCopiedAt),
            LastUsedAt = i.LastUsedAt is { } used ? Format(used) : null,
            UseCount = i.UseCount,
            CategoryId = i.CategoryId,
            IsPinned = i.IsPinned ? 1 : 0,
            IsFavorite = i.IsFavorite ? 1 : 0,
            IsArchived = i.IsArchived ? 1 : 0,
            IsDeleted = i.IsDeleted ? 1 : 0,
            DeletedAt = i.DeletedAt is { } del ? Format(del) : null,
            IsEdited = i.IsEdited ? 1 : 0,
            SourceApplication = i.SourceApplication,
            SourceProcess = i.SourceProcess,
            SourceProcessPath = i.SourceProcessPath,
            SourceWindowTitle = i.SourceWindowTitle,
            ContentSize = i.ContentSize,
            MimeType = i.MimeType,
            Language = i.Language,
        };

        /// <summary>
        /// Type is cast without a range check. TextContent stays null for rows read with
        /// ListColumns.
        /// </summary>
        public ClipboardItem ToModel() => new()
        {
            Id = Id,
            Type = (ClipboardItemType)Type,
            Title = Title,
            TextContent = TextContent,
            PreviewText = PreviewText,
            ImagePath = ImagePath,
            ThumbnailPath = ThumbnailPath,
            ImageWidth = ImageWidth,
            ImageHeight = ImageHeight,
            ContentHash = ContentHash,
            CreatedAt = Parse(CreatedAt),
            UpdatedAt = Parse(UpdatedAt),
            LastCopiedAt = Parse(LastCopiedAt),
            LastUsedAt = LastUsedAt is null ? null : Parse(LastUsedAt),
            UseCount = UseCount,
            CategoryId = CategoryId,
            CategoryName = CategoryName,
            IsPinned = IsPinned != 0,
            IsFavorite = IsFavorite != 0,
            IsArchived = IsArchived != 0,
            IsDeleted = IsDeleted != 0,
            DeletedAt = DeletedAt is null ? null : Parse(DeletedAt),
            IsEdited = IsEdited != 0,
            SourceApplication = SourceApplication,
            SourceProcess = SourceProcess,
            SourceProcessPath = SourceProcessPath,
            SourceWindowTitle = SourceWindowTitle,
            ContentSize = ContentSize,
            MimeType = MimeType,
            Language = Language,
        };
    }
}
