/*
 * Keeps an editable draft of one note and syncs it with INoteService. LoadAsync first flushes
 * pending text, then reads the note and fills the observable properties while _loading is set, so
 * the change hooks neither schedule saves nor move folders. Title and body edits go through
 * MarkDirty, which starts a delayed SaveNowAsync under a one-slot semaphore. Tags, pin, favorite,
 * folder and trash actions call the service directly through RunAsync, which turns failures into
 * notifications. _loadVersion lets late async results from an earlier load be discarded.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipManager.App.Services;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.ViewModels;

/// <summary>
/// Editor de uma nota — título, corpo, tags, pasta e, no caso de imagem, a pré-visualização.
/// </summary>
/// <remarks>
/// Salva com atraso depois de cada digitação — e qualquer caminho que tire o foco do editor
/// (trocar de nota, abrir outro modo na janela, navegar) libera antes o que ficou pendente,
/// para nada ser perdido.
/// </remarks>
public sealed partial class NoteEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The wait between the last title or body edit and the write. Each edit gets a fresh debounce
    /// token, so a burst of typing ends in one save about 700 ms after the last keystroke.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(700);

    private readonly INoteService _notes;
    private readonly IImageStorageService _images;
    private readonly ItemActions _actions;
    private readonly IUserPrompt _prompt;
    private readonly ILogger<NoteEditorViewModel> _logger;

    private Note? _note;
    /// <summary>
    /// True while properties are copied from a Note, so the property-change hooks ignore those
    /// assignments. It is reset in finally blocks so an exception cannot leave later user edits
    /// ignored.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set when title or body hold text that has not been written. SaveNowAsync clears it before
    /// writing and sets it again if the write fails.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Incremented by every LoadAsync. Async steps compare the value they captured against it and
    /// give up once a newer load has started.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Token for the pending delayed save. It is replaced on every edit and cancelled by FlushAsync
    /// and Dispose.
    /// </summary>
    private CancellationTokenSource? _saveDebounce;
    /// <summary>
    /// Token for the timer that blanks the "Salvo" status.
    /// </summary>
    private CancellationTokenSource? _savedClear;
    /// <summary>
    /// One slot, so a delayed save and a flush never run UpdateAsync at the same time. The second
    /// caller waits, then finds _dirty false and returns unless new edits arrived.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    private long? _noteId;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _body;

    [ObservableProperty]
    private string _newTagText;

    /// <summary>
    /// Zero stands for "no folder". It is read from a null FolderId with ?? 0 and sent back as null
    /// in OnFolderIdChanged.
    /// </summary>
    [ObservableProperty]
    private long _folderId;

    [ObservableProperty]
    private bool _isPinned;

    [ObservableProperty]
    private bool _isFavorite;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsText), nameof(CanEditText))]
    private bool _isImage;

    /// <summary>
    /// While set, MarkDirty, the tag commands and folder moves do nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditText), nameof(IsActive))]
    private bool _isTrashed;

    [ObservableProperty]
    private ImageSource? _fullImage;

    [ObservableProperty]
    private string _imageInfo;

    [ObservableProperty]
    private string _dateText;

    [ObservableProperty]
    private string _savedText;

    public NoteEditorViewModel(
        INoteService notes,
        IImageStorageService images,
        ItemActions actions,
        IUserPrompt prompt,
        ILogger<NoteEditorViewModel> logger)
    {
        _notes = notes;
        _images = images;
        _actions = actions;
        _prompt = prompt;
        _logger = logger;
        Tags = [];
        FolderOptions = [];
        _title = "";
        _body = "";
        _newTagText = "";
        _imageInfo = "";
        _dateText = "";
        _savedText = "";
    }

    public ObservableCollection<string> Tags { get; }
    /// <summary>
    /// Read by OnFolderIdChanged to name the destination folder. A missing entry puts an empty name
    /// inside the quotes.
    /// </summary>
    public ObservableCollection<FolderChoice> FolderOptions { get; set; }

    /// <summary>Pedido da janela para levar o foco ao título — usado ao recolocar o editor na tela.</summary>
    public event EventHandler? FocusTitleRequested;
    public void RequestFocusTitle() => FocusTitleRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Há uma nota aberta. Sem isso, o editor mostra estados vazios.</summary>
    public bool HasNote => NoteId is not null;

    public bool IsText => !IsImage;

    /// <summary>A nota não está na lixeira.</summary>
    public bool IsActive => !IsTrashed;

    public bool CanEditText => !IsTrashed;

    public string PinText => IsPinned ? "Desafixar" : "Fixar";

    public string FavoriteText => IsFavorite ? "Desfavoritar" : "Favoritar";

    // ------------------------------------------------------ carregar / recarregar

    /// <summary>Carrega a nota de <paramref name="id"/> no rascunho, gravando antes o que estava pendente.</summary>
    public async Task LoadAsync(long? id)
    {
        // Every call takes a new version number before the flush, even when clearing, so a flush,
        // read or image decode that finishes after a later call sees a stale number and leaves the
        // editor alone.
        var version = ++_loadVersion;

        // Writes the current note's pending text while NoteId still points to it. Without this,
        // the new note's fields would replace the unsaved draft.
        await FlushAsync();
        if (version != _loadVersion)
            return;

        Note? note;

        // A null id closes the editor without reading anything.
        if (id is null)
        {
            Clear();
            return;
        }

        try
        {
            note = await _notes.GetAsync(id.Value);
        }
        catch (Exception ex)
        {
            // On a failed read, the previous note stays on screen unchanged.
            _logger.LogError(ex, "Falha ao carregar a nota {Id}", id);
            return;
        }

        // Se outra nota foi pedida durante a leitura, o resultado já ficou velho.
        if (version != _loadVersion)
            return;

        // If the service returns no note, the editor shows its empty state.
        if (note is null)
        {
            Clear();
            return;
        }

        _note = note;
        _loading = true;
        try
        {
            NoteId = note.Id;
            Title = note.Title;
            Body = note.Body;
            NewTagText = "";
            FolderId = note.FolderId ?? 0;
            IsImage = note.Kind == NoteKind.Image;
            ApplyMeta(note);
        }
        finally
        {
            _loading = false;
        }

        // The newly loaded note starts with no pending save and no status text.
        _dirty = false;
        SavedText = "";
        // Cleared before the async decode, so the previous note's picture is not shown for this
        // note.
        FullImage = null;

        // A 1920 by 1080 image gives "1920 × 1080 px".
        ImageInfo = note.Kind == NoteKind.Image
            ? $"{note.ImageWidth} × {note.ImageHeight} px"
            : "";

        // Awaited, so LoadAsync completes only after the image is decoded or has failed.
        if (note.Kind == NoteKind.Image && note.ImagePath is { } path)
            await LoadImageAsync(path, version);
    }

    /// <summary>Relê do banco pasta, fixada, favorita e tags — sem mexer no título nem no corpo.</summary>
    public async Task ReloadMetaAsync()
    {
        // Title and body are not touched, so text being typed is not overwritten by a refresh.
        if (NoteId is not { } id)
            return;

        try
        {
            var note = await _notes.GetAsync(id);
            // NoteId != id means another note was opened during the read, so the result is
            // dropped.
            if (note is null || NoteId != id)
                return;

            _note = note;
            _loading = true;
            try
            {
                // Set under _loading so OnFolderIdChanged does not send the same folder back to
                // the service.
                FolderId = note.FolderId ?? 0;
                ApplyMeta(note);
            }
            finally
            {
                _loading = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao atualizar a nota {Id}", id);
        }
    }

    private void ApplyMeta(Note note)
    {
        IsPinned = note.IsPinned;
        IsFavorite = note.IsFavorite;
        IsTrashed = note.IsDeleted;
        DateText = $"Atualizada em {Formatters.DateTimeText(note.UpdatedAt)} · criada em {Formatters.DateTimeText(note.CreatedAt)}";
        // PinText and FavoriteText depend on IsPinned and IsFavorite but have no automatic
        // notification, so they are raised here.
        OnPropertyChanged(nameof(PinText));
        OnPropertyChanged(nameof(FavoriteText));

        // The tag list is replaced as a whole with the note's current tags.
        Tags.Clear();
        foreach (var tag in note.Tags)
            Tags.Add(tag);
    }

    private async Task LoadImageAsync(string relativePath, int version)
    {
        try
        {
            var bytes = await _images.ReadAsync(relativePath);
            // Decoding runs on the thread pool to keep the UI thread responsive. The bitmap is
            // kept only if no newer load started meanwhile.
            var bitmap = await Task.Run(() => ImageEncoding.Decode(bytes));
            if (version == _loadVersion)
                FullImage = bitmap;
        }
        catch (Exception ex)
        {
            // After a failure FullImage stays null, so the copy and save image commands do
            // nothing.
            _logger.LogWarning(ex, "Falha ao carregar a imagem da nota");
        }
    }

    private void Clear()
    {
        _note = null;
        _loading = true;
        try
        {
            NoteId = null;
            Title = "";
            Body = "";
            FolderId = 0;
            Tags.Clear();
            FullImage = null;
            IsImage = false;
            IsTrashed = false;
            IsPinned = IsFavorite = false;
        }
        finally
        {
            _loading = false;
        }

        _dirty = false;
        SavedText = "";
    }

    // ------------------------------------------------------------ salvar

    /// <summary>Marca como alterado e agenda a gravação.</summary>
    private void MarkDirty()
    {
        // Ignores assignments made while loading, with no note open, or for a trashed note.
        if (_loading || NoteId is null || IsTrashed)
            return;

        _dirty = true;
        SavedText = "Editando…";

        var cts = CtsExtensions.Renew(ref _saveDebounce);
        // Fire-and-forget: SaveAfterDelayAsync handles its own errors.
        _ = SaveAfterDelayAsync(cts.Token);
    }

    private async Task SaveAfterDelayAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation here means a newer edit, a flush or Dispose took over. It ends the wait
            // silently.
            await Task.Delay(SaveDelay, ct);
            await SaveNowAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao salvar a nota");
            // SaveNowAsync has set _dirty back, so the next edit or flush retries the write.
            SavedText = "Não foi possível salvar";
        }
    }

    /// <summary>Grava na hora o que estiver pendente. Chamado ao trocar de nota, navegar e fechar.</summary>
    public async Task FlushAsync()
    {
        if (!_dirty)
            return;

        // Cancels the delayed save so it does not run a second write after this one.
        CtsExtensions.CancelAndDispose(ref _saveDebounce);
        try
        {
            await SaveNowAsync();
        }
        catch (Exception ex)
        {
            // Logged and not rethrown, so LoadAsync and DeleteAsync carry on after a failed write.
            _logger.LogError(ex, "Falha ao gravar a nota pendente");
        }
    }

    /// <summary>Última chance de gravar ao sair do app — não espera o debounce.</summary>
    public void FlushOnExit()
    {
        if (!_dirty || NoteId is not { } id)
            return;

        // Title and body are copied before Task.Run, so the worker thread does not read view-model
        // properties.
        var title = Title;
        var body = Body;
        _dirty = false;

        try
        {
            // Blocks the calling thread for at most two seconds. A timeout leaves the write
            // running unobserved, and a failed write surfaces from Wait and is logged.
            Task.Run(() => _notes.UpdateAsync(id, title, body)).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao gravar a nota pendente ao sair");
        }
    }

    private async Task SaveNowAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            if (!_dirty || NoteId is not { } id)
                return;

            // The flag is cleared before the write. An edit made while UpdateAsync runs marks the
            // draft dirty again and schedules another save instead of being absorbed by this one.
            // A failed write sets it again, so the next flush or edit retries the text.
            _dirty = false;
            try
            {
                // Title and Body are read at write time, so the latest text is written, not the
                // text from when the save was scheduled.
                await _notes.UpdateAsync(id, Title, Body);
            }
            catch
            {
                _dirty = true;
                throw;
            }
            SavedText = "Salvo";

            // Blanks "Salvo" 2.5 seconds later, unless a new edit has set "Editando…" in the
            // meantime.
            var cts = CtsExtensions.Renew(ref _savedClear);
            _ = ClearSavedTextAsync(cts.Token);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async Task ClearSavedTextAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2.5), ct);
            if (!_dirty)
                SavedText = "";
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ------------------------------------------------------------ comandos

    [RelayCommand]
    private async Task AddTagAsync()
    {
        if (NoteId is not { } id || IsTrashed)
            return;

        var typed = NoteTags.Split(NewTagText);
        // The input box is emptied even when nothing usable was typed.
        NewTagText = "";
        if (typed.Count == 0)
            return;

        var all = NoteTags.NormalizeAll(Tags.Concat(typed));
        // If normalizing the merged list gives no more entries than Tags already has, nothing new
        // was typed.
        if (all.Count == Tags.Count)
        {
            _actions.Notify("Essa tag já existe na nota.");
            return;
        }

        // Only the service is updated here. The local Tags collection is left as it was.
        await RunAsync(() => _notes.SetTagsAsync(id, all), "adicionar a tag");
    }

    [RelayCommand]
    private async Task RemoveTagAsync(string? tag)
    {
        if (NoteId is not { } id || tag is null || IsTrashed)
            return;

        // Matching ignores case, so removing "Work" also drops "work".
        await RunAsync(() => _notes.SetTagsAsync(id, Tags.Where(t => !t.Equals(tag, StringComparison.OrdinalIgnoreCase)).ToList()), "remover a tag");
    }

    [RelayCommand]
    private Task TogglePinAsync() =>
        NoteId is { } id ? RunAsync(() => _notes.SetPinnedAsync(id, !IsPinned), "fixar a nota") : Task.CompletedTask;

    [RelayCommand]
    private Task ToggleFavoriteAsync() =>
        NoteId is { } id ? RunAsync(() => _notes.SetFavoriteAsync(id, !IsFavorite), "favoritar a nota") : Task.CompletedTask;

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (NoteId is not { } id)
            return;

        // Pending text is written before the note moves to the trash, because MarkDirty ignores
        // edits on trashed notes.
        await FlushAsync();
        await RunAsync(async () =>
        {
            await _notes.DeleteAsync(id);
            _actions.Notify("Nota movida para a lixeira");
        }, "excluir a nota");
    }

    [RelayCommand]
    private Task RestoreAsync() =>
        NoteId is { } id
            ? RunAsync(async () =>
            {
                await _notes.RestoreAsync(id);
                _actions.Notify("Nota restaurada");
            }, "restaurar a nota")
            : Task.CompletedTask;

    [RelayCommand]
    private async Task DeleteForeverAsync()
    {
        if (NoteId is not { } id)
            return;

        // If the user declines, nothing is deleted.
        if (!_prompt.Confirm("Excluir esta nota definitivamente? Esta ação não pode ser desfeita.", "ClipManager"))
            return;

        await RunAsync(async () =>
        {
            await _notes.DeletePermanentlyAsync(id);
            _actions.Notify("Nota excluída definitivamente");
        }, "excluir a nota");
    }

    [RelayCommand]
    private Task CopyTextAsync() =>
        string.IsNullOrEmpty(Body) ? Task.CompletedTask : _actions.CopyTextAsync(Body);

    [RelayCommand]
    private Task CopyImageAsync()
    {
        // FullImage is a BitmapSource only after a successful decode. Before that, the command
        // does nothing.
        if (FullImage is BitmapSource image)
            return _actions.CopyImageAsync(image);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SaveImageAsync()
    {
        if (FullImage is BitmapSource image)
            return _actions.SaveImageAsync(string.IsNullOrWhiteSpace(Title) ? "Imagem" : Title, image);
        return Task.CompletedTask;
    }

    /// <summary>Muda a pasta na hora — sem esperar a gravação do texto.</summary>
    partial void OnFolderIdChanged(long value)
    {
        // Runs right away, not debounced. Value 0 is sent as null and announced as "Sem pasta".
        if (_loading || NoteId is not { } id || IsTrashed)
            return;

        _ = RunAsync(async () =>
        {
            await _notes.SetFolderAsync(id, value == 0 ? null : value);
            var name = FolderOptions.FirstOrDefault(f => f.Id == value)?.Name;
            _actions.Notify(value == 0 ? "Nota movida para \"Sem pasta\"" : $"Nota movida para \"{name}\"");
        }, "mover a nota");
    }

    partial void OnTitleChanged(string value) => MarkDirty();

    partial void OnBodyChanged(string value) => MarkDirty();

    /// <summary>Um separador digitado já fecha a tag.</summary>
    partial void OnNewTagTextChanged(string value)
    {
        // A comma or semicolon adds the tag at once. AddTagAsync then empties the box, which
        // re-enters this hook with an empty string and stops there.
        if (value.IndexOfAny([',', ';']) >= 0)
            _ = AddTagAsync();
    }

    /// <summary>
    /// Runs a service call for a command. UserMessageException text is shown as it is; other
    /// failures are logged and shown as, for example, "Não foi possível mover a nota."
    /// </summary>
    private async Task RunAsync(Func<Task> work, string description)
    {
        try
        {
            await work();
        }
        catch (UserMessageException ex)
        {
            _actions.Notify(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao {Action}", description);
            _actions.Notify($"Não foi possível {description}.");
        }
    }

    public void Dispose()
    {
        // Cancelling the debounce drops a pending delayed save. Text is written only if a flush
        // ran before this.
        CtsExtensions.CancelAndDispose(ref _saveDebounce);
        CtsExtensions.CancelAndDispose(ref _savedClear);
    }
}
