namespace ClipManager.Core.Models;

/// <summary>
/// File paths of one item with its stored content size, for the storage limit.
/// </summary>
public sealed record SizedFileRefs(long Id, string? ImagePath, string? ThumbnailPath, long ContentSize);
