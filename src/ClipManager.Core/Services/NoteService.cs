/*
 * Manages note folders and notes on top of a repository. It validates and clamps input, stamps
 * times from the injected clock, and raises Changed after each completed write so listeners can
 * reload. Notes created from history items take the item's text, or a freshly saved copy of its
 * image. DeleteAsync only flags a note as deleted. DeletePermanentlyAsync, EmptyTrashAsync and
 * PurgeTrashAsync remove the repository rows first and image files afterwards. Invalid names and
 * missing items surface as UserMessageException with text meant for the user.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.Core.Services;

public sealed class NoteService : INoteService
{
    /// <summary>Comprimento máximo de um nome de pasta.</summary>
    public const int MaxFolderNameLength = 60;

    /// <summary>Comprimento máximo do título de uma nota.</summary>
    public const int MaxTitleLength = 200;

    /// <summary>Corpo é limitado — uma nota é anotação, não um arquivo de dump.</summary>
    public const int MaxBodyLength = 1_000_000;

    private readonly INoteRepository _repository;
    private readonly IClipboardHistoryService _history;
    private readonly IImageStorageService _images;
    private readonly ILogger<NoteService> _logger;
    /// <summary>
    /// The clock is injectable so tests can fix CreatedAt, UpdatedAt and trash cutoffs. Without
    /// one, the system clock is used.
    /// </summary>
    private readonly TimeProvider _clock;

    public NoteService(
        INoteRepository repository,
        IClipboardHistoryService history,
        IImageStorageService images,
        ILogger<NoteService> logger,
        TimeProvider? clock = null)
    {
        _repository = repository;
        _history = history;
        _images = images;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    public event EventHandler<NotesChangedEventArgs>? Changed;

    /// <summary>
    /// Callers pass a note id for a single note and folders: true for folder changes. No arguments
    /// signals a bulk change such as emptying the trash.
    /// </summary>
    private void Raise(long? noteId = null, bool folders = false) =>
        Changed?.Invoke(this, new NotesChangedEventArgs(noteId, folders));

    // ========================================================== Pastas

    public Task<IReadOnlyList<NoteFolder>> GetFoldersAsync(CancellationToken ct = default) =>
        _repository.GetFoldersAsync(ct);

    public async Task<NoteFolder> CreateFolderAsync(string name, string color, CancellationToken ct = default)
    {
        // The name is validated, including the duplicate check, before the sort order is fetched
        // or anything is inserted.
        name = await ValidateFolderNameAsync(name, null, ct).ConfigureAwait(false);
        NoteFolder folder = new()
        {
            Name = name,
            Color = NoteColors.Normalize(color),
            CreatedAt = _clock.GetUtcNow(),
            SortOrder = await _repository.GetNextFolderSortOrderAsync(ct).ConfigureAwait(false),
        };
        // The repository returns the new id, which is set on the returned folder before listeners
        // are notified.
        folder.Id = await _repository.InsertFolderAsync(folder, ct).ConfigureAwait(false);
        Raise(folders: true);
        return folder;
    }

    public async Task UpdateFolderAsync(long id, string name, string color, CancellationToken ct = default)
    {
        // The folder's own id is excluded from the duplicate check, so saving a folder under its
        // current name is not rejected.
        name = await ValidateFolderNameAsync(name, id, ct).ConfigureAwait(false);
        await _repository.UpdateFolderAsync(id, name, NoteColors.Normalize(color), ct).ConfigureAwait(false);
        Raise(folders: true);
    }

    public async Task DeleteFolderAsync(long id, CancellationToken ct = default)
    {
        await _repository.DeleteFolderAsync(id, ct).ConfigureAwait(false);
        Raise(folders: true);
    }

    private async Task<string> ValidateFolderNameAsync(string? name, long? excludingId, CancellationToken ct)
    {
        // Null and whitespace-only names become empty and are rejected. Otherwise the trimmed form
        // is stored, so "  Work  " is saved as "Work".
        name = name?.Trim() ?? "";
        if (name.Length == 0)
        {
            throw new UserMessageException("Informe um nome para a pasta.");
        }
        if (name.Length > MaxFolderNameLength)
        {
            throw new UserMessageException($"O nome pode ter no máximo {MaxFolderNameLength} caracteres.");
        }
        if (await _repository.FolderNameExistsAsync(name, excludingId, ct).ConfigureAwait(false))
        {
            throw new UserMessageException($"Já existe uma pasta chamada \"{name}\".");
        }
        return name;
    }

    // ========================================================== Notas

    public async Task<Note> CreateAsync(long? folderId, string title, string body, CancellationToken ct = default)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        Note note = new()
        {
            FolderId = folderId,
            Kind = NoteKind.Text,
            Title = ClampTitle(title),
            Body = ClampBody(body),
            CreatedAt = now,
            UpdatedAt = now,
        };
        note.Id = await _repository.InsertAsync(note, ct).ConfigureAwait(false);
        Raise(note.Id);
        return note;
    }

    /// <summary>
    /// Salva um item do histórico como nota. A imagem não é movida — a nota ganha
    /// cópia própria.
    /// </summary>
    public async Task<Note> CreateFromClipboardItemAsync(long itemId, long? folderId, CancellationToken ct = default)
    {
        // A history item that no longer exists becomes a user-facing message rather than a null
        // reference.
        ClipboardItem item = await _history.GetAsync(itemId, ct).ConfigureAwait(false)
            ?? throw new UserMessageException("O item não existe mais no histórico.");

        DateTimeOffset now = _clock.GetUtcNow();
        Note note = new()
        {
            FolderId = folderId,
            SourceItemId = item.Id,
            CreatedAt = now,
            UpdatedAt = now,
        };

        StoredImage? stored = null;
        // An image item with no stored path falls through to the text branch. It then becomes a
        // text note whose body may be empty.
        if (item.Type == ClipboardItemType.Image && item.ImagePath is not null)
        {
            // The bytes are read and saved again as a new file. The note therefore owns its own
            // image and thumbnail, independent of the history item's files.
            byte[] bytes = await _images.ReadAsync(item.ImagePath, ct).ConfigureAwait(false);
            stored = await _images.SaveAsync(bytes, ct).ConfigureAwait(false);
            note.Kind = NoteKind.Image;
            note.ImagePath = stored.ImagePath;
            note.ThumbnailPath = stored.ThumbnailPath;
            note.ImageWidth = stored.Width;
            note.ImageHeight = stored.Height;
            // With no item title, the title is built from the item's last copy time in local time,
            // formatted as day/month/year hour:minute.
            note.Title = ClampTitle(string.IsNullOrWhiteSpace(item.Title)
                ? "Imagem de " + item.LastCopiedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                : item.Title);
        }
        else
        {
            string body = item.TextContent ?? "";
            note.Kind = NoteKind.Text;
            note.Body = ClampBody(body);
            // Uses the item title if it has text, otherwise the first non-blank line of the body.
            // ClampTitle then makes it single-line and limits its length.
            note.Title = ClampTitle(!string.IsNullOrWhiteSpace(item.Title) ? item.Title : FirstLine(body));
        }

        // Only a failed insert is handled here. If saving the image itself failed, nothing was
        // written and the exception propagates directly.
        try
        {
            note.Id = await _repository.InsertAsync(note, ct).ConfigureAwait(false);
        }
        catch
        {
            // Insert falhou depois do arquivo já existir: não deixar lixo em disco.
            if (stored is not null)
            {
                // The cleanup does not take the token, so a cancelled insert still removes the
                // copied files. The original exception is then rethrown.
                await _images.DeleteAsync(stored.ImagePath, stored.ThumbnailPath).ConfigureAwait(false);
            }
            throw;
        }

        Raise(note.Id);
        return note;
    }

    public Task<Note?> GetAsync(long id, CancellationToken ct = default) =>
        _repository.GetAsync(id, ct);

    public Task<IReadOnlyList<Note>> QueryAsync(NoteQuery query, CancellationToken ct = default) =>
        _repository.QueryAsync(query, ct);

    public async Task UpdateAsync(long id, string title, string body, CancellationToken ct = default)
    {
        // Edits go through the same clamps as creation, so an update cannot exceed the title or
        // body limits.
        await _repository.UpdateContentAsync(id, ClampTitle(title), ClampBody(body), _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task SetFolderAsync(long id, long? folderId, CancellationToken ct = default)
    {
        await _repository.SetFolderAsync(id, folderId, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task SetPinnedAsync(long id, bool pinned, CancellationToken ct = default)
    {
        await _repository.SetPinnedAsync(id, pinned, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task SetFavoriteAsync(long id, bool favorite, CancellationToken ct = default)
    {
        await _repository.SetFavoriteAsync(id, favorite, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task SetTagsAsync(long id, IEnumerable<string> tags, CancellationToken ct = default)
    {
        await _repository.SetTagsAsync(id, NoteTags.NormalizeAll(tags), _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        // This is a soft delete: the note stays in the repository with a deleted flag and the
        // time. RestoreAsync clears the flag the same way.
        await _repository.SetDeletedAsync(id, true, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task RestoreAsync(long id, CancellationToken ct = default)
    {
        await _repository.SetDeletedAsync(id, false, _clock.GetUtcNow(), ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task DeletePermanentlyAsync(long id, CancellationToken ct = default)
    {
        // An id that is not found returns quietly and raises no event.
        Note? note = await _repository.GetAsync(id, ct).ConfigureAwait(false);
        if (note is null)
        {
            return;
        }
        await HardDeleteAsync([note], ct).ConfigureAwait(false);
        Raise(id);
    }

    public async Task EmptyTrashAsync(CancellationToken ct = default)
    {
        // A null cutoff asks for every trashed note, as opposed to PurgeTrashAsync's
        // cutoff-limited query.
        IReadOnlyList<Note> trashed = await _repository.GetTrashedAsync(null, ct).ConfigureAwait(false);
        if (trashed.Count == 0)
        {
            return;
        }
        await HardDeleteAsync(trashed, ct).ConfigureAwait(false);
        Raise();
    }

    public async Task<int> PurgeTrashAsync(int retentionDays, CancellationToken ct = default)
    {
        // A retention of zero or fewer days turns purging off, and the method reports nothing
        // removed.
        if (retentionDays <= 0)
        {
            return 0;
        }
        // With a retention of 30, the cutoff is now minus 30 days. Which trashed notes fall before
        // it is decided by the repository query.
        DateTimeOffset cutoff = _clock.GetUtcNow().AddDays(-retentionDays);
        IReadOnlyList<Note> expired = await _repository.GetTrashedAsync(cutoff, ct).ConfigureAwait(false);
        if (expired.Count == 0)
        {
            return 0;
        }
        await HardDeleteAsync(expired, ct).ConfigureAwait(false);
        Raise();
        return expired.Count;
    }

    /// <summary>
    /// Some do banco primeiro e dos arquivos depois — faltar um arquivo é
    /// tolerado.
    /// </summary>
    private async Task HardDeleteAsync(IReadOnlyList<Note> notes, CancellationToken ct)
    {
        // All rows go in one repository call before any file is touched. A failed file deletion is
        // logged and the loop continues, so one bad file does not stop the rest.
        await _repository.DeleteAsync(notes.Select(n => n.Id).ToList(), ct).ConfigureAwait(false);
        foreach (Note? note in notes.Where(n => n.ImagePath is not null))
        {
            try
            {
                await _images.DeleteAsync(note.ImagePath!, note.ThumbnailPath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Não foi possível apagar a imagem da nota {Id}", note.Id);
            }
        }
    }

    public Task<NoteCounts> GetCountsAsync(CancellationToken ct = default) =>
        _repository.GetCountsAsync(ct);

    public Task<IReadOnlyList<TagCount>> GetTagsAsync(CancellationToken ct = default) =>
        _repository.GetTagsAsync(ct);

    private static string ClampTitle(string? title)
    {
        // Trims first, then turns CR and LF into spaces so the title is a single line. A title
        // longer than 200 characters is cut to 200 and the trailing spaces left by the cut are
        // removed.
        title = (title ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
        return title.Length <= MaxTitleLength ? title : title[..MaxTitleLength].TrimEnd();
    }

    private static string ClampBody(string? body)
    {
        body ??= "";
        // The body is neither trimmed nor normalized. Only text beyond 1,000,000 characters is
        // cut.
        return body.Length <= MaxBodyLength ? body : body[..MaxBodyLength];
    }

    internal static string FirstLine(string text)
    {
        // Splitting on LF alone is enough, because Trim removes the CR left at the end of CRLF
        // lines.
        foreach (string line in text.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }
            // The limit here is MaxFolderNameLength (60), not the title limit. For example, an
            // 80-character line becomes its first 60 characters, trimmed, plus "…". A body with no
            // non-blank line yields an empty string.
            return trimmed.Length <= MaxFolderNameLength ? trimmed : trimmed[..MaxFolderNameLength].TrimEnd() + "…";
        }
        return "";
    }
}
