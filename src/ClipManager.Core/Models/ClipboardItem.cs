namespace ClipManager.Core.Models;

/// <summary>
/// One history entry: the columns of the ClipboardItems table plus the joined category name.
/// </summary>
public sealed class ClipboardItem
{
    public long Id { get; set; }
    public ClipboardItemType Type { get; set; }
    public string? Title { get; set; }
    public string? TextContent { get; set; }
    public string? PreviewText { get; set; }
    public string? ImagePath { get; set; }
    public string? ThumbnailPath { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public string ContentHash { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset LastCopiedAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public int UseCount { get; set; }
    public long? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public bool IsPinned { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsArchived { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public bool IsEdited { get; set; }
    public string? SourceApplication { get; set; }
    public string? SourceProcess { get; set; }
    public string? SourceProcessPath { get; set; }
    public string? SourceWindowTitle { get; set; }
    public long ContentSize { get; set; }
    public string? MimeType { get; set; }
    public string? Language { get; set; }

    /// <summary>
    /// Kept by retention: an item in a category, pinned or favorite is never discarded
    /// automatically.
    /// </summary>
    public bool IsPersistent => CategoryId is not null || IsPinned || IsFavorite;
}
