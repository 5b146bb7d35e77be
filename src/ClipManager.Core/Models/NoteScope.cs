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

/// <summary>
/// PerFolder is keyed by folder Id; Unfiled counts notes whose FolderId is null.
/// </summary>
public sealed record NoteCounts(int All, int Pinned, int Favorites, int Unfiled, int Trash, IReadOnlyDictionary<long, int> PerFolder);

public sealed record TagCount(string Tag, int Count);
