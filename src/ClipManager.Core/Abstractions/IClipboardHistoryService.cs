using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IClipboardHistoryService
{
    /// <summary>
    /// Поднимается, когда меняется история элементов.
    /// </summary>
    event EventHandler<HistoryChangedEventArgs> Changed;
    /// <summary>
    /// QueryAsync and CountAsync take the same query, so a page and its total count stay
    /// consistent.
    /// </summary>
    Task<IReadOnlyList<ClipboardItem>> QueryAsync(ItemQuery query, CancellationToken ct = default);
    Task<int> CountAsync(ItemQuery query, CancellationToken ct = default);
    Task<NavigationCounts> GetNavigationCountsAsync(CancellationToken ct = default);
    Task<ClipboardItem?> GetAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Дубликат НЕ обязан быть «последней записью»: находит запись по хешу,
    /// освежает её время (и категорию, если задана) и возвращает её.
    /// </summary>
    Task<ClipboardItem?> TouchExistingAsync(string contentHash, long? assignCategoryId = null, CancellationToken ct = default);

    /// <summary>
    /// Returns the stored item, which carries the id assigned on insert.
    /// </summary>
    Task<ClipboardItem> AddAsync(ClipboardItem item, CancellationToken ct = default);
    /// <summary>
    /// Changing the text changes the preview, size and hash, which the repository stores together.
    /// </summary>
    Task UpdateTextAsync(long id, string text, CancellationToken ct = default);
    Task SetTitleAsync(long id, string? title, CancellationToken ct = default);
    Task SetLanguageAsync(long id, string? language, CancellationToken ct = default);

    /// <summary>
    /// Переносит элемент в категорию; null = без категории.
    /// </summary>
    Task SetCategoryAsync(long id, long? categoryId, CancellationToken ct = default);

    Task SetPinnedAsync(long id, bool pinned, CancellationToken ct = default);
    Task SetFavoriteAsync(long id, bool favorite, CancellationToken ct = default);
    /// <summary>
    /// Records that the item was used, such as pasted, updating its usage time.
    /// </summary>
    Task MarkUsedAsync(long id, CancellationToken ct = default);
    /// <summary>
    /// В корзину / из корзины.
    /// </summary>
    Task DeleteAsync(long id, CancellationToken ct = default);        // в корзину
    /// <summary>
    /// Restore only reverses DeleteAsync; DeletePermanentlyAsync and EmptyTrashAsync cannot be
    /// undone.
    /// </summary>
    Task RestoreAsync(long id, CancellationToken ct = default);       // из корзины
    /// <summary>
    /// Permanent removal also has to release the item's image files.
    /// </summary>
    Task DeletePermanentlyAsync(long id, CancellationToken ct = default);
    Task EmptyTrashAsync(CancellationToken ct = default);

    /// <summary>
    /// includeOrphanScan adds the slower scan for image files no item refers to.
    /// </summary>
    Task MaintenanceAsync(bool includeOrphanScan, CancellationToken ct = default);

    /// <summary>
    /// Returns how many entries were removed.
    /// </summary>
    Task<int> ClearHistoryAsync(CancellationToken ct = default);
}
