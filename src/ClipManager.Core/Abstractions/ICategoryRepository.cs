/*
 * Declares storage operations for categories: reading them, inserting, renaming and deleting,
 * checking whether a name is taken, and fetching the next sort position and item counts per
 * category.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface ICategoryRepository
{
    Task<IReadOnlyList<Category>> GetAllAsync(CancellationToken ct = default);
    Task<Category?> GetAsync(long id, CancellationToken ct = default);
    Task<long> InsertAsync(Category category, CancellationToken ct = default);
    Task RenameAsync(long id, string name, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
    /// <summary>
    /// excludingId names one category to leave out of the name check; passing null checks against
    /// every category.
    /// </summary>
    Task<bool> NameExistsAsync(string name, long? excludingId, CancellationToken ct = default);
    Task<int> GetNextSortOrderAsync(CancellationToken ct = default);

    /// <summary>Счётчики элементов по категориям одним запросом (для сайдбара).</summary>
    Task<IReadOnlyDictionary<long, int>> GetItemCountsAsync(CancellationToken ct = default);
}
