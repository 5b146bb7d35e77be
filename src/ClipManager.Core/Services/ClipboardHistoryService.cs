/*
 * Coordinates the clipboard history. Reads and edits go to the repository, writes are stamped with
 * the injected clock, and Changed is raised after each mutation so subscribers can refresh.
 * Deletion has two stages: DeleteAsync and RestoreAsync only flip a trashed flag, while permanent
 * removal goes through HardDeleteAsync. HardDeleteAsync removes rows first and then any image
 * files that no remaining row references. MaintenanceAsync applies the retention rules from the
 * current settings in a fixed order, and a one-slot semaphore makes concurrent callers such as
 * AddAsync wait instead of purging in parallel. ClearHistoryAsync and EmptyTrashAsync do not take
 * that semaphore.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.Core.Services;

/// <summary>
/// Orquestra o histórico: combina o repositório, o storage de
/// imagens e a política de retenção, disparando eventos de mudança para a
/// UI. Uma única instância guarda o gate de manutenção.
/// </summary>
public sealed class ClipboardHistoryService : IClipboardHistoryService
{
    /// <summary>
    /// Handlers run synchronously inside Raise. Because the preceding awaits use
    /// ConfigureAwait(false), they may run on a thread-pool thread rather than the caller's
    /// context.
    /// </summary>
    public event EventHandler<HistoryChangedEventArgs>? Changed;

    private readonly IClipboardRepository _repository;
    private readonly IImageStorageService _images;
    private readonly ISettingsService _settings;
    private readonly ILogger<ClipboardHistoryService> _logger;
    private readonly TimeProvider _clock;
    /// <summary>
    /// An initial and maximum count of 1 makes this a mutual-exclusion lock for MaintenanceAsync,
    /// and WaitAsync lets a waiting caller give up through cancellation.
    /// </summary>
    private readonly SemaphoreSlim _maintenanceGate = new(1, 1);

    public ClipboardHistoryService(
        IClipboardRepository repository,
        IImageStorageService images,
        ISettingsService settings,
        ILogger<ClipboardHistoryService> logger,
        TimeProvider? clock = null)
    {
        _repository = repository;
        _images = images;
        _settings = settings;
        _logger = logger;
        // A null clock falls back to the system clock, while a controlled TimeProvider makes
        // timestamps and retention cutoffs deterministic.
        _clock = clock ?? TimeProvider.System;
    }

    // --- Leitura ------------------------------------------------------------

    public Task<IReadOnlyList<ClipboardItem>> QueryAsync(ItemQuery query, CancellationToken ct = default)
        => _repository.QueryAsync(query, ct);

    public Task<int> CountAsync(ItemQuery query, CancellationToken ct = default)
        => _repository.CountAsync(query, ct);

    public Task<NavigationCounts> GetNavigationCountsAsync(CancellationToken ct = default)
        => _repository.GetNavigationCountsAsync(ct);

    public Task<ClipboardItem?> GetAsync(long id, CancellationToken ct = default)
        => _repository.GetAsync(id, ct);

    /// <summary>
    /// Se o hash já existe, toca o item existente (retorna-o) em vez de
    /// duplicar. Opcionalmente aplica <paramref name="assignCategoryId"/>
    /// SOMENTE se o item ainda não tem categoria (um copy manual não deve
    /// sobrescrever a escolha do usuário). Retorna null se não existe.
    /// </summary>
    public async Task<ClipboardItem?> TouchExistingAsync(string contentHash, long? assignCategoryId = null, CancellationToken ct = default)
    {
        // Duplicates are detected by content hash, so a re-copied item keeps its existing row and
        // id.
        var existing = await _repository.FindByHashAsync(contentHash, ct).ConfigureAwait(false);
        if (existing is null)
        {
            return null;
        }

        // The same instant is used for both the touch and the category change, so the two writes
        // agree.
        var now = _clock.GetUtcNow();
        await _repository.TouchAsync(existing.Id, now, ct).ConfigureAwait(false);
        // Both conditions are required. An item with CategoryId 3 asked to take 7 stays at 3, and
        // an item with no category asked to take 7 becomes 7.
        if (assignCategoryId is not null && existing.CategoryId is null)
        {
            await _repository.SetCategoryAsync(existing.Id, assignCategoryId, now, ct).ConfigureAwait(false);
        }

        // Reported with the existing id, and no Added event is raised for the duplicate.
        Raise(HistoryChangeKind.Moved, existing.Id);
        return existing;
    }

    // --- Edição -------------------------------------------------------------

    public async Task SetTitleAsync(long id, string? title, CancellationToken ct = default)
    {
        // Blank or whitespace-only titles are stored as null, so "  " clears the title and " Foo "
        // is saved as "Foo".
        title = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        await _repository.UpdateTitleAsync(id, title, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    public async Task SetLanguageAsync(long id, string? language, CancellationToken ct = default)
    {
        // Same normalization as the title, but unlike the other edits no timestamp is passed to
        // the repository.
        language = string.IsNullOrWhiteSpace(language) ? null : language.Trim();
        await _repository.UpdateLanguageAsync(id, language, ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    public async Task SetCategoryAsync(long id, long? categoryId, CancellationToken ct = default)
    {
        await _repository.SetCategoryAsync(id, categoryId, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    public async Task SetPinnedAsync(long id, bool pinned, CancellationToken ct = default)
    {
        await _repository.SetPinnedAsync(id, pinned, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    public async Task SetFavoriteAsync(long id, bool favorite, CancellationToken ct = default)
    {
        await _repository.SetFavoriteAsync(id, favorite, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    /// <summary>
    /// Persiste um item e dispara manutenção (sem varredura de órfãos).
    /// </summary>
    public async Task<ClipboardItem> AddAsync(ClipboardItem item, CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        item.CreatedAt = item.UpdatedAt = item.LastCopiedAt = now;
        // The repository-assigned id overwrites item.Id, so the returned object can be used for
        // later calls by id.
        item.Id = await _repository.InsertAsync(item, ct).ConfigureAwait(false);
        // Added is raised before maintenance runs, so subscribers may see the new item and then a
        // separate Purged event.
        Raise(HistoryChangeKind.Added, item.Id);
        // Maintenance runs inline on every add and skips the orphan scan. Because it waits on the
        // gate, AddAsync does not complete until any running maintenance and this run have
        // finished. Non-cancellation failures are logged inside, so they do not fail the insert.
        await MaintenanceAsync(includeOrphanScan: false, ct).ConfigureAwait(false);
        return item;
    }

    public async Task UpdateTextAsync(long id, string text, CancellationToken ct = default)
    {
        // The size counts UTF-8 bytes, not characters, so "é" counts as 2.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(text);
        var preview = ContentHasher.BuildPreview(text, 400);
        // The hash is recomputed from the edited text, so later lookups by hash in
        // TouchExistingAsync match the new content.
        var hash = ContentHasher.HashText(text);
        await _repository.UpdateTextAsync(id, text, preview, byteCount, hash, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    public async Task MarkUsedAsync(long id, CancellationToken ct = default)
    {
        await _repository.MarkUsedAsync(id, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Updated, id);
    }

    // --- Exclusão (lixeira) -------------------------------------------------

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        // A soft delete only sets the trashed flag. The row and its image files stay, which is
        // what lets RestoreAsync bring the item back.
        await _repository.SetDeletedAsync(id, true, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Deleted, id);
    }

    public async Task RestoreAsync(long id, CancellationToken ct = default)
    {
        await _repository.SetDeletedAsync(id, false, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Restored, id);
    }

    public async Task DeletePermanentlyAsync(long id, CancellationToken ct = default)
    {
        var refs = await _repository.GetFileRefsAsync(id, ct).ConfigureAwait(false);
        // A null result means no such row; the method returns without an event, so deleting an
        // unknown id twice is harmless.
        if (refs is null)
        {
            return;
        }

        // The single ref is wrapped in a one-element collection so the batch path can be reused.
        await HardDeleteAsync([refs], ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Purged, id);
    }

    public async Task EmptyTrashAsync(CancellationToken ct = default)
    {
        var trashed = await _repository.GetTrashedFileRefsAsync(ct).ConfigureAwait(false);
        if (trashed.Count == 0)
        {
            return;
        }

        await HardDeleteAsync(trashed, ct).ConfigureAwait(false);
        // A Purged event without an id signals a bulk change rather than a single item.
        Raise(HistoryChangeKind.Purged);
    }

    // --- Manutenção e retenção ---------------------------------------------

    public async Task MaintenanceAsync(bool includeOrphanScan, CancellationToken ct = default)
    {
        await _maintenanceGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Settings are read once, so a change made during a run only takes effect on the next
            // run.
            var settings = _settings.Current;
            var now = _clock.GetUtcNow();
            var purgedAny = false;

            // 1. Lixeira expirada.
            if (settings.TrashRetentionDays > 0)
            {
                // With TrashRetentionDays = 30 the cutoff is now minus 30 days. Zero or a negative
                // value skips this step.
                var cutoff = now.AddDays(-settings.TrashRetentionDays);
                var expired = await _repository.GetExpiredTrashAsync(cutoff, ct).ConfigureAwait(false);
                if (expired.Count > 0)
                {
                    await HardDeleteAsync(expired, ct).ConfigureAwait(false);
                    purgedAny = true;
                }
            }

            // 2. Excedente acima do limite de itens.
            if (settings.MaxItems > 0)
            {
                // Zero or a negative MaxItems disables the count cap. The repository picks which
                // discardable items exceed it.
                var excess = await _repository.GetExcessDiscardableAsync(settings.MaxItems, ct).ConfigureAwait(false);
                if (excess.Count > 0)
                {
                    await HardDeleteAsync(excess, ct).ConfigureAwait(false);
                    purgedAny = true;
                }
            }

            // 3. Itens antigos.
            if (settings.DeleteOldItems && settings.DeleteAfterDays > 0)
            {
                var cutoff = now.AddDays(-settings.DeleteAfterDays);
                var old = await _repository.GetOldDiscardableAsync(cutoff, ct).ConfigureAwait(false);
                if (old.Count > 0)
                {
                    await HardDeleteAsync(old, ct).ConfigureAwait(false);
                    purgedAny = true;
                }
            }

            // 4. Limite de armazenamento (remove os mais antigos até ficar
            //    dentro da meta).
            if (settings.LimitStorage && settings.StorageLimitGb > 0)
            {
                // The cast to long comes before the multiplications so they run in 64-bit
                // arithmetic. For StorageLimitGb = 2 the limit is 2 × 1024³ = 2,147,483,648 bytes.
                var limitBytes = (long)settings.StorageLimitGb * 1024 * 1024 * 1024;
                // The |= keeps purgedAny true if an earlier step already removed something.
                purgedAny |= await EnforceStorageLimitAsync(limitBytes, ct).ConfigureAwait(false);
            }

            // 5. Varredura de órfãos.
            if (includeOrphanScan)
            {
                var referenced = await _repository.GetReferencedImageFilesAsync(ct).ConfigureAwait(false);
                // The files still referenced by rows are passed in, and the returned count is used
                // only for logging.
                var removed = await _images.CleanupOrphansAsync(referenced, ct).ConfigureAwait(false);
                if (removed > 0)
                {
                    _logger.LogInformation("Limpeza de órfãos removeu {Count} arquivo(s)", removed);
                }
            }

            if (purgedAny)
            {
                // At most one Purged event is raised per run, however many steps removed items.
                Raise(HistoryChangeKind.Purged);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, while every other failure is logged and
            // swallowed. A failure in one step skips the remaining steps and the Purged event,
            // even if earlier steps already deleted items.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha na manutenção do histórico");
        }
        finally
        {
            // Releasing in finally keeps a failed or cancelled run from blocking every later
            // maintenance call.
            _maintenanceGate.Release();
        }
    }

    /// <summary>Clear History: remove os itens descartáveis e esvazia a
    /// lixeira. Retorna o total removido.</summary>
    public async Task<int> ClearHistoryAsync(CancellationToken ct = default)
    {
        var discardable = await _repository.GetAllDiscardableAsync(ct).ConfigureAwait(false);
        var trashed = await _repository.GetTrashedFileRefsAsync(ct).ConfigureAwait(false);

        // An item can appear in both lists. DistinctBy on Id keeps one copy, so the item is
        // deleted and counted once: 5 discardable plus 3 trashed with 1 shared returns 7.
        var all = discardable
            .Concat(trashed)
            .DistinctBy(r => r.Id)
            .ToList();
        if (all.Count == 0)
        {
            return 0;
        }

        await HardDeleteAsync(all, ct).ConfigureAwait(false);
        Raise(HistoryChangeKind.Purged);
        return all.Count;
    }

    /// <summary>Remove itens descartáveis, do mais antigo para o mais
    /// recente, até o conteúdo medido ficar abaixo do limite.</summary>
    private async Task<bool> EnforceStorageLimitAsync(long limitBytes, CancellationToken ct)
    {
        // The total is measured once and then reduced locally by each removed item's ContentSize,
        // without querying again.
        var total = await _repository.GetTotalContentSizeAsync(ct).ConfigureAwait(false);
        var removedAny = false;
        while (total > limitBytes)
        {
            var oldest = await _repository.GetOldestDiscardableAsync(50, ct).ConfigureAwait(false);
            // The loop stops when nothing discardable remains, so the total can stay above the
            // limit.
            if (oldest.Count == 0)
            {
                break;
            }

            var batch = new List<SizedFileRefs>();
            foreach (var item in oldest)
            {
                batch.Add(item);
                total -= item.ContentSize;
                // The loop stops adding items once the running total reaches the limit. With a
                // limit of 100, a total of 130 and sizes 20 and 15, the first item leaves 110 and
                // the second leaves 95, so two items are deleted.
                if (total <= limitBytes)
                {
                    break;
                }
            }

            // Deleted rows no longer exist, so the next round fetches the next-oldest items.
            await HardDeleteAsync(batch.Select(t => new ItemFileRefs(t.Id, t.ImagePath, t.ThumbnailPath)).ToList(), ct)
                .ConfigureAwait(false);
            removedAny = true;
        }

        return removedAny;
    }

    /// <summary>Apaga os registros e, em seguida, os arquivos (somente os
    /// não referenciados por outras linhas).</summary>
    private async Task HardDeleteAsync(IReadOnlyList<ItemFileRefs> refs, CancellationToken ct)
    {
        // Rows are deleted before the files. Otherwise IsImageReferencedAsync would still see the
        // row being deleted and keep its image.
        await _repository.DeleteManyAsync(refs.Select(r => r.Id).ToArray(), ct).ConfigureAwait(false);

        foreach (var r in refs)
        {
            // Items without an image path are skipped, and thumbnails are only deleted together
            // with an image.
            if (string.IsNullOrEmpty(r.ImagePath))
            {
                continue;
            }

            try
            {
                var stillUsed = await _repository.IsImageReferencedAsync(r.ImagePath, ct).ConfigureAwait(false);
                if (!stillUsed)
                {
                    await _images.DeleteAsync(r.ImagePath, r.ThumbnailPath).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A failed file delete is logged per item and the loop continues. The row is
                // already gone, so the file may stay on disk with no row referencing it.
                _logger.LogError(ex, "Falha ao remover arquivo de imagem do item {Id}", r.Id);
            }
        }
    }

    /// <summary>
    /// The null-conditional reads the delegate once, so the event does nothing when no handler is
    /// attached.
    /// </summary>
    private void Raise(HistoryChangeKind kind, long? id = null)
        => Changed?.Invoke(this, new HistoryChangedEventArgs(kind, id));
}
