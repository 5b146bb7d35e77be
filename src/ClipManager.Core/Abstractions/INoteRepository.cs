using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

/// <summary>
/// Persistence for the Notes feature: folders and notes with their links and
/// tags. Every note and tag query is scoped to note_* rows only - a query
/// must never touch the clipboard tables.
/// </summary>
public interface INoteRepository
{
    /// <summary>
    /// Folders in stored order; each folder's sort_order decides its place.
    /// </summary>
    Task<IReadOnlyList<NoteFolder>> GetFoldersAsync(CancellationToken ct = default);

    /// <summary>The folder, or null when it does not exist.</summary>
    Task<NoteFolder?> GetFolderAsync(long id, CancellationToken ct = default);

    /// <summary>Creates a folder and returns its id.</summary>
    Task<long> InsertFolderAsync(NoteFolder folder, CancellationToken ct = default);

    /// <summary>Renames/recolors an existing folder (name validated by the service).</summary>
    Task UpdateFolderAsync(long id, string name, string color, CancellationToken ct = default);

    /// <summary>Deletes a folder; its notes and subfolders are removed too (FK cascade).</summary>
    Task DeleteFolderAsync(long id, CancellationToken ct = default);

    /// <summary>Whether a folder with that exact name exists, optionally ignoring one id (rename check).</summary>
    Task<bool> FolderNameExistsAsync(string name, long? excludingId, CancellationToken ct = default);

    /// <summary>The sort_order to use for a newly created folder (max existing + 1, or 0).</summary>
    Task<int> GetNextFolderSortOrderAsync(CancellationToken ct = default);

    /// <summary>Creates a note (with its links and tags) and returns its id.</summary>
    Task<long> InsertAsync(Note note, CancellationToken ct = default);

    /// <summary>The note with the given id, or null.</summary>
    Task<Note?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>Notes matching the query, pinned first then by edited time desc.</summary>
    Task<IReadOnlyList<Note>> QueryAsync(NoteQuery query, CancellationToken ct = default);

    /// <summary>Counts notes matching the query (ignores page paging; scope/text/tags only).</summary>
    Task<int> CountAsync(NoteQuery query, CancellationToken ct = default);

    /// <summary>Updates a note's title and body (search_text recomputed here too).</summary>
    Task UpdateContentAsync(long id, string title, string body, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Moves a note to a folder (null = unfiled). Leaves an active trash state as-is.</summary>
    Task SetFolderAsync(long id, long? folderId, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>
    /// Each also stamps the note's edited time with now.
    /// </summary>
    Task SetPinnedAsync(long id, bool pinned, DateTimeOffset now, CancellationToken ct = default);
    Task SetFavoriteAsync(long id, bool favorite, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>
    /// Replaces the note's tag set with the cleaned list: reuses existing note_tags
    /// rows (creating missing ones), rewrites the note_tag_links, and recomputes
    /// search_text's #tag block.
    /// </summary>
    Task SetTagsAsync(long id, IReadOnlyList<string> tags, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Soft-deletes (sets deleted_at) or restores (clears it) a note.</summary>
    Task SetDeletedAsync(long id, bool deleted, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Notes currently soft-deleted, newest deletion first; optionally only those deleted before a cutoff.</summary>
    Task<IReadOnlyList<Note>> GetTrashedAsync(DateTimeOffset? cutoff, CancellationToken ct = default);

    /// <summary>Permanently deletes notes by id (links/tags removed by FK cascade).</summary>
    Task DeleteAsync(IReadOnlyList<long> ids, CancellationToken ct = default);

    /// <summary>Scope counts (active all/pinned/favorites/unfiled, trash total).</summary>
    Task<NoteCounts> GetCountsAsync(CancellationToken ct = default);

    /// <summary>Every tag with the number of active notes carrying it, sorted by name.</summary>
    Task<IReadOnlyList<TagCount>> GetTagsAsync(CancellationToken ct = default);
}
