/*
 * Pairs an item id with its nullable image and thumbnail paths.
 */
namespace ClipManager.Core.Models;

public sealed record ItemFileRefs(long Id, string? ImagePath, string? ThumbnailPath);
