/*
 * Declares persistence for clipboard items: inserting, finding by id or content hash, filtered
 * queries and counts, field updates and the trash flag. Callers pass the current time into most
 * writes. Several lookups return the file references of items to clean up, and DeleteManyAsync
 * removes those records for good.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IClipboardRepository
{
    Task<long> InsertAsync(ClipboardItem item, CancellationToken ct = default);
    Task<ClipboardItem?> GetAsync(long id, CancellationToken ct = default);
    Task<ClipboardItem?> FindByHashAsync(string contentHash, CancellationToken ct = default);
    Task<IReadOnlyList<ClipboardItem>> QueryAsync(ItemQuery query, CancellationToken ct = default);
    Task<int> CountAsync(ItemQuery query, CancellationToken ct = default);
    Task<NavigationCounts> GetNavigationCountsAsync(CancellationToken ct = default);
    Task TouchAsync(long id, DateTimeOffset now, CancellationToken ct = default);
    Task UpdateTitleAsync(long id, string? title, DateTimeOffset now, CancellationToken ct = default);
    /// <summary>
    /// UpdateLanguageAsync is the only field update here that takes no timestamp.
    /// </summary>
    Task UpdateLanguageAsync(long id, string? language, CancellationToken ct = default);
    Task SetCategoryAsync(long id, long? categoryId, DateTimeOffset now, CancellationToken ct = default);
    Task SetPinnedAsync(long id, bool pinned, DateTimeOffset now, CancellationToken ct = default);
    Task SetFavoriteAsync(long id, bool favorite, DateTimeOffset now, CancellationToken ct = default);
    Task MarkUsedAsync(long id, DateTimeOffset now, CancellationToken ct = default);
    /// <summary>
    /// The caller computes the preview, size and hash and passes them in with the text, so it must
    /// keep them consistent with the new text.
    /// </summary>
    Task UpdateTextAsync(long id, string text, string preview, long size, string hash,
                         DateTimeOffset now, CancellationToken ct = default);
    Task SetDeletedAsync(long id, bool deleted, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>
    /// Пути файлов элемента.
    /// </summary>
    Task<ItemFileRefs?> GetFileRefsAsync(long id, CancellationToken ct = default);
    Task<IReadOnlyList<ItemFileRefs>> GetTrashedFileRefsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ItemFileRefs>> GetExpiredTrashAsync(DateTimeOffset olderThan, CancellationToken ct = default);
    /// <summary>
    /// keep is a count of items, while the Old and Expired variants take a cutoff time instead.
    /// </summary>
    Task<IReadOnlyList<ItemFileRefs>> GetExcessDiscardableAsync(int keep, CancellationToken ct = default);
    Task<IReadOnlyList<ItemFileRefs>> GetOldDiscardableAsync(DateTimeOffset olderThan, CancellationToken ct = default);

    /// <summary>
    /// Returns up to take of the oldest discardable items with their sizes, whereas the other
    /// lookups return plain file references.
    /// </summary>
    Task<IReadOnlyList<SizedFileRefs>> GetOldestDiscardableAsync(int take, CancellationToken ct = default);
    Task<IReadOnlyList<ItemFileRefs>> GetAllDiscardableAsync(CancellationToken ct = default);
    Task<long> GetTotalContentSizeAsync(CancellationToken ct = default);

    /// <summary>Окончательное удаление записей (авточистка корзины, «очистить историю»).</summary>
    Task DeleteManyAsync(IReadOnlyCollection<long> ids, CancellationToken ct = default);
    /// <summary>
    /// Checks a single path, while GetReferencedImageFilesAsync below returns the whole set in one
    /// query, which is the form IImageStorageService.CleanupOrphansAsync accepts.
    /// </summary>
    Task<bool> IsImageReferencedAsync(string imagePath, CancellationToken ct = default);
    /// <summary>
    /// Все относительные пути файлов, на которые ссылаются записи, разом одним запросом.
    /// </summary>
    Task<IReadOnlySet<string>> GetReferencedImageFilesAsync(CancellationToken ct = default);
}
