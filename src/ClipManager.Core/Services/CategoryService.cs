/*
 * Validates category changes, forwards them to the repository, and then raises Changed so
 * listeners can reload. Create and rename check the name before any write. A rejected name throws
 * a CategoryException, changes nothing and raises no event. Counts and the list come straight from
 * the repository.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

namespace ClipManager.Core.Services;

/// <summary>
/// Regras de categorias: nome sem espaços nas pontas, não vazio e único. Changed é disparado após
/// cada mudança e quando o histórico muda (as contagens mudam junto).
/// </summary>
public sealed class CategoryService : ICategoryService
{
    private readonly ICategoryRepository _repository;
    private readonly TimeProvider _clock;

    public CategoryService(ICategoryRepository repository, IClipboardHistoryService history, TimeProvider? clock = null)
    {
        _repository = repository;
        // Defaults to the system clock when none is given. CreatedAt is taken from it in UTC.
        _clock = clock ?? TimeProvider.System;
        history.Changed += (_, _) => Raise();
    }

    public event EventHandler? Changed;

    public Task<IReadOnlyList<Category>> GetAllAsync(CancellationToken ct = default) => _repository.GetAllAsync(ct);

    public Task<IReadOnlyDictionary<long, int>> GetCountsAsync(CancellationToken ct = default) => _repository.GetItemCountsAsync(ct);

    public async Task<Category> CreateAsync(string name, CancellationToken ct = default)
    {
        Category category = new()
        {
            Name = await ValidateNameAsync(name, null, ct).ConfigureAwait(false),
            CreatedAt = _clock.GetUtcNow(),
            SortOrder = await _repository.GetNextSortOrderAsync(ct).ConfigureAwait(false),
        };
        // The repository insert returns the new Id, which is written back before the category is
        // returned.
        category.Id = await _repository.InsertAsync(category, ct).ConfigureAwait(false);
        Raise();
        return category;
    }

    public async Task RenameAsync(long id, string name, CancellationToken ct = default)
    {
        // Passing the id leaves this category out of the duplicate check, so keeping its own name
        // is not an error.
        name = await ValidateNameAsync(name, id, ct).ConfigureAwait(false);
        await _repository.RenameAsync(id, name, ct).ConfigureAwait(false);
        Raise();
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        await _repository.DeleteAsync(id, ct).ConfigureAwait(false);
        Raise();
    }

    private async Task<string> ValidateNameAsync(string? name, long? excludingId, CancellationToken ct)
    {
        // Null becomes empty and is rejected. A name of "  Docs  " is stored as "Docs".
        name = name?.Trim() ?? "";
        if (name.Length == 0)
        {
            throw new CategoryException("Informe um nome para a categoria.");
        }
        if (await _repository.NameExistsAsync(name, excludingId, ct).ConfigureAwait(false))
        {
            throw new CategoryException($"Já existe uma categoria chamada \"{name}\".");
        }
        return name;
    }

    /// <summary>
    /// Handlers run synchronously. After ConfigureAwait(false) that can be on a thread-pool thread
    /// rather than the caller's thread.
    /// </summary>
    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
