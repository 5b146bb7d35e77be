/*
 * Declares the category operations the rest of the app uses. Unlike the repository, it raises
 * Changed, and CreateAsync takes only a name and returns the created Category.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface ICategoryService
{
    /// <summary>
    /// Поднимается, когда изменились категории или счётчики.
    /// </summary>
    event EventHandler Changed;

    Task<IReadOnlyList<Category>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<long, int>> GetCountsAsync(CancellationToken ct = default);

    Task<Category> CreateAsync(string name, CancellationToken ct = default);
    Task RenameAsync(long id, string name, CancellationToken ct = default);
    Task DeleteAsync(long id, CancellationToken ct = default);
}
