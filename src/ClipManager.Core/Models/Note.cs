namespace ClipManager.Core.Models;

/// <summary>
/// Color is expected to hold a value passed through NoteColors.Normalize.
/// </summary>
public sealed class NoteFolder
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = NoteColors.Default.Hex;
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class Note
{
    public long Id { get; set; }
    public long? FolderId { get; set; }

    // Preenchido em leituras (NoteList) para a UI colorir a faixa lateral sem N consultas.
    public string? FolderName { get; set; }
    public string? FolderColor { get; set; }

    public NoteKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? ImagePath { get; set; }
    public string? ThumbnailPath { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }

    // Origem em clips: preenche ao virar nota; SET NULL se o clip for apagado (a nota fica solta).
    public long? SourceItemId { get; set; }

    /// <summary>
    /// Expected to hold NoteTags.NormalizeAll output: unique, normalized, at most MaxPerNote
    /// entries.
    /// </summary>
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
    public bool IsPinned { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Set together with IsDeleted; notes in the trash keep their data until purged.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class NoteQuery
{
    public NoteScope Scope { get; init; }
    public long? FolderId { get; init; }

    // Normalizado (sem '#'). Só vale com Scope = All.
    public string? Tag { get; init; }

    public string? Search { get; init; }
    public int Skip { get; init; }
    /// <summary>
    /// Skip and Take page the result; the default caps one page at 200 notes.
    /// </summary>
    public int Take { get; init; } = 200;
}
