using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

/// <summary>
/// Mutations and queries for the Notes feature. Folder names are validated
/// here (trim, 1-50 chars, case-insensitively unique among folders) rather
/// than in the UI, so every caller inherits the same rules. Raises <see
/// cref="Changed"/> after every successful mutation.
/// </summary>
public interface INoteService
{
    /// <summary>
    /// Raised only after a mutation succeeds, never for reads or failed validation.
    /// </summary>
    event EventHandler<NotesChangedEventArgs>? Changed;

    Task<IReadOnlyList<NoteFolder>> GetFoldersAsync(CancellationToken ct = default);

    /// <summary>Creates a folder; throws InvalidOperationException when the name is empty/too long or already taken.</summary>
    Task<NoteFolder> CreateFolderAsync(string name, string? color, CancellationToken ct = default);

    /// <summary>Renames/recolors a folder; throws InvalidOperationException when the name is empty/too long or already taken.</summary>
    Task UpdateFolderAsync(long id, string name, string? color, CancellationToken ct = default);

    /// <summary>
    /// Notes and subfolders go with the folder through the repository's cascade.
    /// </summary>
    Task DeleteFolderAsync(long id, CancellationToken ct = default);

    /// <summary>Creates a text note in the given folder and returns it.</summary>
    Task<Note> CreateAsync(long? folderId, string title, string body, CancellationToken ct = default);

    /// <summary>Creates a text note copied from a clipboard item (Text, RichText, Html or FilePath) and returns it.</summary>
    Task<Note> CreateFromClipboardItemAsync(long itemId, long? folderId, CancellationToken ct = default);

    /// <summary>The note, or throws InvalidOperationException if it does not exist.</summary>
    Task<Note> GetAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Paging, scope and ordering follow the repository query: pinned first, then newest edit.
    /// </summary>
    Task<IReadOnlyList<Note>> QueryAsync(NoteQuery query, CancellationToken ct = default);

    /// <summary>Updates the note's title and body.</summary>
    Task UpdateAsync(long id, string title, string body, CancellationToken ct = default);

    /// <summary>
    /// A null folderId files the note as unfiled; trash state is kept.
    /// </summary>
    Task SetFolderAsync(long id, long? folderId, CancellationToken ct = default);
    Task SetPinnedAsync(long id, bool pinned, CancellationToken ct = default);
    Task SetFavoriteAsync(long id, bool favorite, CancellationToken ct = default);

    /// <summary>Replaces the note's tags (cleaned: trim, leading '#' stripped, non-empty, deduped case-insensitively).</summary>
    Task SetTagsAsync(long id, IEnumerable<string> tags, CancellationToken ct = default);

    /// <summary>Soft-deletes the note (moves it to trash).</summary>
    Task DeleteAsync(long id, CancellationToken ct = default);

    /// <summary>Restores a note from trash.</summary>
    Task RestoreAsync(long id, CancellationToken ct = default);

    /// <summary>Permanently deletes the note.</summary>
    Task DeletePermanentlyAsync(long id, CancellationToken ct = default);

    /// <summary>Permanently deletes every trashed note.</summary>
    Task EmptyTrashAsync(CancellationToken ct = default);

    /// <summary>
    /// Permanently deletes trashed notes deleted more than <paramref name="retentionDays"/>
    /// days ago. No-op (returns 0) when retentionDays is outside 1-365.
    /// </summary>
    Task<int> PurgeTrashAsync(int retentionDays, CancellationToken ct = default);

    /// <summary>
    /// Trash is counted apart from the active scopes.
    /// </summary>
    Task<NoteCounts> GetCountsAsync(CancellationToken ct = default);

    /// <summary>
    /// Counts include only active notes, so a tag on trashed notes alone shows zero.
    /// </summary>
    Task<IReadOnlyList<TagCount>> GetTagsAsync(CancellationToken ct = default);
}
