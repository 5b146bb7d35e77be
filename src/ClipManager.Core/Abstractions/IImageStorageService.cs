/*
 * Declares image file storage addressed by relative paths. It covers saving PNG bytes into a
 * StoredImage, reading the bytes back, deleting an image together with its thumbnail, resolving a
 * relative path, and removing files no record references.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IImageStorageService
{
    Task<StoredImage> SaveAsync(byte[] png, CancellationToken ct = default);
    Task<byte[]> ReadAsync(string relativePath, CancellationToken ct = default);
    Task DeleteAsync(string imagePath, string thumbnailPath);
    string ResolvePath(string relativePath);

    Task<bool> MakeOpaqueIfTransparentAsync(string imagePath, string thumbnailPath,
                                            CancellationToken ct = default);

    /// <summary>
    /// Удаляет файлы, на которые нет ссылок из переданного набора.
    /// </summary>
    Task<int> CleanupOrphansAsync(
        IReadOnlySet<string> referencedRelativePaths, CancellationToken ct = default);

    /// <summary>
    /// Reports the storage in use, in bytes, synchronously.
    /// </summary>
    long GetUsedBytes();
}
