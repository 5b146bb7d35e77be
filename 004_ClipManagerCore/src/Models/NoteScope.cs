namespace ClipManager.Core.Models;

public enum NoteKind { Text, Image, Mixed }

public enum NoteScope { All, Unfiled, Folder, Pinned, Favorites, Trash }

/// <summary>
/// PerFolder is keyed by folder Id; Unfiled counts notes whose FolderId is null.
/// </summary>
public sealed record NoteCounts(int All, int Pinned, int Favorites, int Unfiled, int Trash, IReadOnlyDictionary<long, int> PerFolder);

public sealed record TagCount(string Tag, int Count);
