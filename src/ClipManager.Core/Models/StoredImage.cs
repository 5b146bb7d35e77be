/*
 * Describes a stored image: file and thumbnail paths, pixel dimensions and size.
 */
namespace ClipManager.Core.Models;

public sealed record StoredImage(string ImagePath, string ThumbnailPath, int Width, int Height, long Size);
