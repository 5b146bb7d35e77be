using ClipManager.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ClipManager.Data;

public sealed class DatabaseMigrator
{
    private readonly AppPaths _paths;
    private readonly SqliteConnectionFactory _factory;
    private readonly ILogger<DatabaseMigrator> _logger;

    public DatabaseMigrator(AppPaths paths, SqliteConnectionFactory factory, ILogger<DatabaseMigrator> logger)
    {
        this._paths = paths;
        this._factory = factory;
        this._logger = logger;
    }

    public async Task MigrateAsync(CancellationToken ct = default)
    {
        // The data directory must exist before the factory opens the database file, because
        // SQLite's create mode makes the file but not its folders.
        this._paths.EnsureCreated();
        await using var conn = await this._factory.OpenAsync(ct).ConfigureAwait(false);

        // This runs outside any transaction because SQLite cannot change the journal mode while
        // one is active. WAL mode is stored in the database file, so later connections inherit it.
        await Exec(conn, "PRAGMA journal_mode=WAL;", ct).ConfigureAwait(false);

        var version = await GetVersion(conn, ct).ConfigureAwait(false);
        // Example: a fresh file reports 0 and runs all three scripts. A file at version 1 runs
        // only the Language column script and the notes script. A version equal to or above the
        // array length runs nothing.
        while (version < Migrations.Length)
        {
            // The cast gives the provider's own transaction type, which Exec attaches to each
            // command.
            var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            try
            {
                // Migrations[version] upgrades from version to version + 1, so new scripts go at
                // the end of the array. Changing an existing entry has no effect on databases that
                // have already passed it.
                await Exec(conn, Migrations[version], ct, tx).ConfigureAwait(false);
                // user_version lives in the database header and is written inside the same
                // transaction, so it only advances if the script commits.
                await Exec(conn, $"PRAGMA user_version = {version + 1};", ct, tx).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
                this._logger.LogInformation("Banco migrado para a versão {Version}", version + 1);
            }
            finally
            {
                await tx.DisposeAsync();
            }
            version++;
        }
    }

    private static async Task<int> GetVersion(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(scalar);
    }

    /// <summary>
    /// Runs the whole SQL text, including multi-statement scripts. When a transaction is open on
    /// the connection, tx must be that transaction, because Microsoft.Data.Sqlite rejects commands
    /// whose Transaction does not match it.
    /// </summary>
    private static async Task Exec(SqliteConnection conn, string sql, CancellationToken ct, SqliteTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Both FTS5 tables use external content: they hold only the index and read text from the base
    /// table by rowid, so the triggers alone keep them in step. Inserts add an entry and deletes
    /// issue the 'delete' command with the old values. Updates do both, but only when an indexed
    /// column changes, so flag or timestamp updates leave the index untouched. The ON DELETE SET
    /// NULL and CASCADE clauses take effect only because SqliteConnectionFactory enables foreign
    /// keys.
    /// </summary>
    private static readonly string[] Migrations =
    [
        // v1 — esquema inicial: categorias, itens, configurações e busca por substring via FTS5 trigram.
        """
        CREATE TABLE Categories (
            Id          INTEGER PRIMARY KEY AUTOINCREMENT,
            Name        TEXT NOT NULL COLLATE NOCASE UNIQUE,
            Description TEXT NULL,
            CreatedAt   TEXT NOT NULL,
            SortOrder   INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE ClipboardItems (
            Id                INTEGER PRIMARY KEY AUTOINCREMENT,
            Type              INTEGER NOT NULL,
            Title             TEXT NULL,
            TextContent       TEXT NULL,
            PreviewText       TEXT NULL,
            ImagePath         TEXT NULL,
            ThumbnailPath     TEXT NULL,
            ImageWidth        INTEGER NULL,
            ImageHeight       INTEGER NULL,
            ContentHash       TEXT NOT NULL,
            CreatedAt         TEXT NOT NULL,
            UpdatedAt         TEXT NOT NULL,
            LastCopiedAt      TEXT NOT NULL,
            LastUsedAt        TEXT NULL,
            UseCount          INTEGER NOT NULL DEFAULT 0,
            CategoryId        INTEGER NULL REFERENCES Categories(Id) ON DELETE SET NULL,
            IsPinned          INTEGER NOT NULL DEFAULT 0,
            IsFavorite        INTEGER NOT NULL DEFAULT 0,
            IsArchived        INTEGER NOT NULL DEFAULT 0,
            IsDeleted         INTEGER NOT NULL DEFAULT 0,
            DeletedAt         TEXT NULL,
            IsEdited          INTEGER NOT NULL DEFAULT 0,
            SourceApplication TEXT NULL,
            SourceProcess     TEXT NULL,
            SourceProcessPath TEXT NULL,
            SourceWindowTitle TEXT NULL,
            ContentSize       INTEGER NOT NULL DEFAULT 0,
            MimeType          TEXT NULL
        );

        CREATE INDEX IX_Items_LastCopiedAt ON ClipboardItems(LastCopiedAt DESC);
        CREATE INDEX IX_Items_ContentHash  ON ClipboardItems(ContentHash);
        CREATE INDEX IX_Items_CategoryId   ON ClipboardItems(CategoryId);
        CREATE INDEX IX_Items_Deleted      ON ClipboardItems(IsDeleted, DeletedAt);

        CREATE TABLE Settings (
            Key   TEXT PRIMARY KEY,
            Value TEXT NOT NULL
        );

        -- Busca por substring (>= 3 caracteres) via FTS5 trigram, índice externo (sem duplicar o texto).
        CREATE VIRTUAL TABLE ClipboardItems_fts USING fts5(
            Title, TextContent, SourceApplication,
            content='ClipboardItems', content_rowid='Id', tokenize='trigram'
        );

        CREATE TRIGGER ClipboardItems_ai AFTER INSERT ON ClipboardItems BEGIN
            INSERT INTO ClipboardItems_fts(rowid, Title, TextContent, SourceApplication)
            VALUES (new.Id, new.Title, new.TextContent, new.SourceApplication);
        END;

        CREATE TRIGGER ClipboardItems_ad AFTER DELETE ON ClipboardItems BEGIN
            INSERT INTO ClipboardItems_fts(ClipboardItems_fts, rowid, Title, TextContent, SourceApplication)
            VALUES ('delete', old.Id, old.Title, old.TextContent, old.SourceApplication);
        END;

        CREATE TRIGGER ClipboardItems_au AFTER UPDATE OF Title, TextContent, SourceApplication ON ClipboardItems BEGIN
            INSERT INTO ClipboardItems_fts(ClipboardItems_fts, rowid, Title, TextContent, SourceApplication)
            VALUES ('delete', old.Id, old.Title, old.TextContent, old.SourceApplication);
            INSERT INTO ClipboardItems_fts(rowid, Title, TextContent, SourceApplication)
            VALUES (new.Id, new.Title, new.TextContent, new.SourceApplication);
        END;
        """,
        // v2 — realce de sintaxe para itens de código.
        "ALTER TABLE ClipboardItems ADD COLUMN Language TEXT NULL;",

        // v3 — bloco de notas: pastas, notas (com imagem), tags e busca FTS5.
        """
        CREATE TABLE NoteFolders (
            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
            Name      TEXT NOT NULL,
            Color     TEXT NOT NULL,
            SortOrder INTEGER NOT NULL DEFAULT 0,
            CreatedAt TEXT NOT NULL
        );
        CREATE UNIQUE INDEX UX_NoteFolders_Name ON NoteFolders(Name COLLATE NOCASE);

        CREATE TABLE Notes (
            Id            INTEGER PRIMARY KEY AUTOINCREMENT,
            FolderId      INTEGER NULL REFERENCES NoteFolders(Id) ON DELETE SET NULL,
            Kind          INTEGER NOT NULL DEFAULT 0,
            Title         TEXT NOT NULL DEFAULT '',
            Body          TEXT NOT NULL DEFAULT '',
            TagsText      TEXT NOT NULL DEFAULT '',
            ImagePath     TEXT NULL,
            ThumbnailPath TEXT NULL,
            ImageWidth    INTEGER NULL,
            ImageHeight   INTEGER NULL,
            SourceItemId  INTEGER NULL,
            IsPinned      INTEGER NOT NULL DEFAULT 0,
            IsFavorite    INTEGER NOT NULL DEFAULT 0,
            IsDeleted     INTEGER NOT NULL DEFAULT 0,
            DeletedAt     TEXT NULL,
            CreatedAt     TEXT NOT NULL,
            UpdatedAt     TEXT NOT NULL
        );
        CREATE INDEX IX_Notes_Folder  ON Notes(FolderId);
        CREATE INDEX IX_Notes_Updated ON Notes(IsDeleted, UpdatedAt DESC);

        CREATE TABLE NoteTags (
            NoteId INTEGER NOT NULL REFERENCES Notes(Id) ON DELETE CASCADE,
            Tag    TEXT NOT NULL COLLATE NOCASE,
            PRIMARY KEY (NoteId, Tag)
        );
        CREATE INDEX IX_NoteTags_Tag ON NoteTags(Tag);

        CREATE VIRTUAL TABLE Notes_fts USING fts5(
            Title, Body, TagsText,
            content='Notes', content_rowid='Id', tokenize='trigram'
        );

        CREATE TRIGGER Notes_ai AFTER INSERT ON Notes BEGIN
            INSERT INTO Notes_fts(rowid, Title, Body, TagsText) VALUES (new.Id, new.Title, new.Body, new.TagsText);
        END;

        CREATE TRIGGER Notes_ad AFTER DELETE ON Notes BEGIN
            INSERT INTO Notes_fts(Notes_fts, rowid, Title, Body, TagsText) VALUES ('delete', old.Id, old.Title, old.Body, old.TagsText);
        END;

        CREATE TRIGGER Notes_au AFTER UPDATE OF Title, Body, TagsText ON Notes BEGIN
            INSERT INTO Notes_fts(Notes_fts, rowid, Title, Body, TagsText) VALUES ('delete', old.Id, old.Title, old.Body, old.TagsText);
            INSERT INTO Notes_fts(rowid, Title, Body, TagsText) VALUES (new.Id, new.Title, new.Body, new.TagsText);
        END;
        """
    ];
}
