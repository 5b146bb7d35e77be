namespace ClipManager.Core.Models;

/// <summary>Which set of notes a filter targets: everything, pinned, favorites, unfiled, one folder, or trash.</summary>
public enum NoteScope
{
    All,
    Pinned,
    Favorites,
    Unfiled,
    Folder,
    /// <summary>
    /// Folder needs a folder id in the query; the other scopes ignore it.
    /// </summary>
    Trash,
}
