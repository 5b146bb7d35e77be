/*
 * Drives a notes screen by querying INoteService for folders, per-scope counts, tags and one page
 * of notes, then mirroring the results into observable collections the UI binds to. Service
 * Changed events can arrive on any thread, so they are posted to the SynchronizationContext
 * captured at construction before folders reload or a debounced list refresh is queued. Scope,
 * folder, tag and search changes also go through DebouncedRefreshAsync. A version counter lets
 * only the newest RefreshAsync apply its results. List refreshes run only between Activate and
 * Deactivate, and Dispose unsubscribes and cancels pending work.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ClipManager.App.Services;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.ViewModels;

/// <summary>
/// ViewModel principal da tela de anotações: navegação por pastas/favoritos/fixadas, tags, busca e a
/// lista de notas. Atualiza-se via evento de mudanças; para a nota aberta no editor, só os metadados são
/// recarregados — o <see cref="NoteEditorViewModel"/> cuida disso.
/// </summary>
public sealed partial class NotesViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Query page size; when the list reaches it, CountText shows "500+ notas" because more notes
    /// may exist beyond the page.
    /// </summary>
    private const int PageSize = 500;

    private readonly INoteService _notes;
    private readonly ThumbnailCache _thumbnails;
    private readonly INoteFolderDialog _folderDialog;
    private readonly IUserPrompt _prompt;
    private readonly ItemActions _actions;
    private readonly ILogger<NotesViewModel> _logger;
    /// <summary>
    /// UI context captured at construction. Every service event is posted here so collections are
    /// only touched on that thread. If no context exists, a base SynchronizationContext is used,
    /// whose Post queues to the thread pool.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Shared by every debounced refresh, so renewing it cancels whichever refresh is still
    /// waiting.
    /// </summary>
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// Incremented at the start of each RefreshAsync; a refresh whose number is no longer current
    /// discards its results.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Only meaningful in Folder scope; OnScopeChanged clears it for any other scope.
    /// </summary>
    private long? _selectedFolderId;
    private string? _selectedTag; // filtro por tag (chips da sidebar)
    /// <summary>
    /// Last folder snapshot, read by ListTitle, palette rotation, move notifications and the
    /// rebuilt pickers.
    /// </summary>
    private IReadOnlyList<NoteFolder> _folders = [];
    /// <summary>
    /// Checked inside posted callbacks and after awaits, because work queued before Dispose can
    /// still run afterwards.
    /// </summary>
    private bool _disposed;

    public NotesViewModel(INoteService notes, NoteEditorViewModel editor, ThumbnailCache thumbnails,
        INoteFolderDialog folderDialog, IUserPrompt prompt, ItemActions actions, ILogger<NotesViewModel> logger)
    {
        _notes = notes;
        Editor = editor;
        _thumbnails = thumbnails;
        _folderDialog = folderDialog;
        _prompt = prompt;
        _actions = actions;
        _logger = logger;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // The editor receives this same collection instance, so the in-place edits made by
        // RebuildFolderOptions also appear in the editor's picker.
        Editor.FolderOptions = FolderOptions;
        // Removed in Dispose. Without that, the service would keep this instance alive and keep
        // posting work to it.
        _notes.Changed += OnNotesChanged;
    }

    public NoteEditorViewModel Editor { get; }

    public ObservableCollection<NoteCardViewModel> Items { get; } = new();
    public ObservableCollection<NoteFolderNavItemViewModel> Folders { get; } = new();
    public ObservableCollection<NoteTagChipViewModel> TagChips { get; } = new();

    /// <summary>Pastas para o picker de "Mover" da toolbar — começa com "Sem pasta" (id 0) e segue a ordem
    /// do banco. Compartilhada com o <see cref="Editor"/>.</summary>
    public ObservableCollection<FolderChoice> FolderOptions { get; } = [new FolderChoice(0, "Sem pasta", null)];

    /// <summary>Pastas para o menu "Mover para a pasta": cada opção move a nota selecionada.</summary>
    public ObservableCollection<FolderChoice> MoveChoices { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyMessage))]
    private string _searchText = "";

    [ObservableProperty]
    private NoteCardViewModel? _selectedNote;

    /// <summary>Escopo ativo da lista — radiobutton na sidebar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrashScope), nameof(ListTitle), nameof(EmptyMessage), nameof(CanCreate))]
    private NoteScope _scope = NoteScope.All;

    // ---- Contagens (sidebar) ----
    [ObservableProperty] private int _allCount;
    [ObservableProperty] private int _pinnedCount;
    [ObservableProperty] private int _favoritesCount;
    [ObservableProperty] private int _unfiledCount;
    [ObservableProperty] private int _trashCount;

    /// <summary>Quantidade de itens na lista (atualizado a cada recarga).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty), nameof(CountText))]
    private int _visibleCount;

    /// <summary>Total de tags distintas no banco (independe do filtro de busca por tags).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTags))]
    private int _tagCount;

    /// <summary>Tela de anotações visível (entre <see cref="Activate"/> e <see cref="Deactivate"/>).</summary>
    public bool IsActive { get; private set; }

    /// <summary>Disparado após o reload das pastas (lista da sidebar + picker da barra do editor).</summary>
    public event EventHandler? FoldersChanged;

    public bool IsTrashScope => Scope == NoteScope.Trash;
    public bool CanCreate => Scope != NoteScope.Trash; // na lixeira não tem "Nova nota"
    public bool IsEmpty => VisibleCount == 0;
    public bool HasTags => TagCount > 0;
    public bool HasSelectedTag => _selectedTag is not null;
    public bool HasFolders => Folders.Count > 0;

    /// <summary>
    /// E.g. 0 gives "0 notas", 1 gives "1 nota", 499 gives "499 notas", and 500 gives "500+ notas".
    /// </summary>
    public string CountText => VisibleCount < PageSize ? $"{VisibleCount} nota{(VisibleCount == 1 ? "" : "s")}" : $"{PageSize}+ notas";

    /// <summary>
    /// In Folder scope the name comes from the _folders snapshot, falling back to "Pasta" when the
    /// selected id is not in it, for example before folders have loaded.
    /// </summary>
    public string ListTitle => Scope switch
    {
        NoteScope.Pinned => "Fixadas",
        NoteScope.Favorites => "Favoritas",
        NoteScope.Unfiled => "Sem pasta",
        NoteScope.Trash => "Lixeira",
        NoteScope.Folder => _folders.FirstOrDefault(f => f.Id == _selectedFolderId)?.Name ?? "Pasta",
        _ => "Todas as notas",
    };

    public string EmptyMessage
    {
        get
        {
            // Any active search text or tag filter takes precedence over the scope-specific
            // wording.
            if (!string.IsNullOrWhiteSpace(SearchText) || _selectedTag is not null)
                return "Nenhuma nota encontrada para a busca.";
            return Scope switch
            {
                NoteScope.Trash => "A lixeira está vazia.",
                NoteScope.Pinned => "Nenhuma nota fixada. Fixe notas para mantê-las sempre no topo.",
                NoteScope.Favorites => "Nenhuma nota favorita ainda.",
                NoteScope.Unfiled => "Nenhuma nota fora de pastas.",
                NoteScope.Folder => "Esta pasta está vazia. Crie uma nota ou envie itens copiados para cá (botão direito em um item do histórico).",
                _ => "Nenhuma anotação ainda. Clique em \"Nova nota\" ou salve algo que você copiou.",
            };
        }
    }

    /// <summary>
    /// Loads only folders and counts; the note list itself is first queried when Activate runs.
    /// </summary>
    public async Task InitializeAsync() => await RefreshFoldersAsync();

    /// <summary>Chamado ao entrar na tela de anotações: recarrega; o conteúdo em cache serve de placeholder
    /// enquanto a consulta não termina.</summary>
    public void Activate()
    {
        IsActive = true;
        // Not awaited; RefreshAsync logs its own failures, so nothing escapes here.
        _ = RefreshAsync();
    }

    public void Deactivate()
    {
        IsActive = false;
        // Not awaited, so leaving the screen never blocks on the editor's write.
        _ = Editor.FlushAsync(); // fecha a batida de digitação ao sair da tela
    }

    public Task FlushAsync() => Editor.FlushAsync();

    /// <summary>Janela fechando: grava o que está pendente no editor.</summary>
    public void FlushOnExit() => Editor.FlushOnExit();

    private void OnNotesChanged(object? sender, NotesChangedEventArgs e)
    {
        // The event may be raised off the UI thread; posting moves all collection updates onto the
        // captured context.
        _ui.Post(_ =>
        {
            if (_disposed)
                return;

            // Folder reload runs even while the screen is hidden, keeping the sidebar and both
            // pickers current for other callers such as SaveClipAsync.
            if (e.FoldersChanged)
                _ = RefreshFoldersAsync();

            if (!IsActive)
                return; // fora da tela: Activate recarrega ao entrar

            // The default 80 ms delay folds a burst of change events into a single query.
            _ = DebouncedRefreshAsync();

            // nota editada em outro lugar: recarrega os metadados no editor
            if (e.NoteId is { } id && id == Editor.NoteId)
                _ = Editor.ReloadMetaAsync();
        }, null);
    }

    private async Task DebouncedRefreshAsync(int delayMs = 80)
    {
        // Each call renews the shared source; an earlier call still inside Task.Delay is
        // cancelled, and its OperationCanceledException is swallowed below.
        var cts = CtsExtensions.Renew(ref _debounce);
        try
        {
            // A delay of 0 skips the wait but still cancels any earlier pending refresh through
            // the renewal above.
            if (delayMs > 0)
                await Task.Delay(delayMs, cts.Token);
            await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            // coalesced
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao atualizar as anotações");
        }
    }

    private async Task RefreshFoldersAsync()
    {
        try
        {
            // _folders must be assigned before ApplyFolders, which walks it positionally.
            _folders = await _notes.GetFoldersAsync();
            var counts = await _notes.GetCountsAsync();
            ApplyFolders(counts);
            // Once applied, a Folder scope whose folder is missing from the new snapshot is reset
            // to All. That assignment runs OnScopeChanged, which clears _selectedFolderId and
            // queues a refresh when active.
            ApplyCounts(counts);

            // pasta sumiu: volta para "Todas as notas"
            if (Scope == NoteScope.Folder && _folders.All(f => f.Id != _selectedFolderId))
                Scope = NoteScope.All;

            // Raised only when both fetches succeed; a failure is logged and listeners keep their
            // previous state.
            FoldersChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao carregar as pastas de anotações");
        }
    }

    public async Task RefreshAsync()
    {
        // The counter is incremented before the first await, so a refresh started later always
        // gets a higher number, even while this one is still in flight.
        var version = ++_refreshVersion;
        try
        {
            // The filters are captured now; changes made during the awaits below reach the list
            // through their own later refresh.
            var query = new NoteQuery
            {
                Scope = Scope,
                FolderId = _selectedFolderId,
                Tag = _selectedTag,
                Search = SearchText,
                Take = PageSize,
            };
            // Folders are kept in a local and only assigned after the version check, so a stale
            // response cannot overwrite a newer snapshot.
            var folders = await _notes.GetFoldersAsync();
            var counts = await _notes.GetCountsAsync();
            var tags = await _notes.GetTagsAsync();
            var list = await _notes.QueryAsync(query);

            // Respostas fora de ordem (pesquisa/escopo atualizados em seguida): só a mais recente aplica.
            if (version != _refreshVersion || _disposed)
                return;

            // From here on everything runs synchronously on the calling context, so the
            // collections are updated without interleaving.
            _folders = folders;
            ApplyFolders(counts);
            ApplyCounts(counts);
            ApplyTags(tags);
            // A vanished tag filter dropped by ApplyTags starts a new query; this list is then stale.
            if (version != _refreshVersion)
                return;
            // Items are applied last, after the second version check, so a dropped tag filter
            // never shows the list it filtered.
            ApplyItems(list);
            // Raised explicitly because the folder name and counts can change while Scope stays
            // the same, in which case no generated notification fires.
            OnPropertyChanged(nameof(ListTitle));
            OnPropertyChanged(nameof(EmptyMessage));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao carregar as anotações");
        }
    }

    /// <summary>
    /// Copies the sidebar totals; a folder id missing from PerFolder gets 0 through
    /// GetValueOrDefault.
    /// </summary>
    private void ApplyCounts(NoteCounts counts)
    {
        AllCount = counts.All;
        PinnedCount = counts.Pinned;
        FavoritesCount = counts.Favorites;
        UnfiledCount = counts.Unfiled;
        TrashCount = counts.Trash;
        foreach (var f in Folders)
            f.Count = counts.PerFolder.GetValueOrDefault(f.Id);
    }

    /// <summary>
    /// Positional diff of the sidebar against _folders: matching ids are updated in place and
    /// mismatches get a new item. Trace: Folders [A,B,C] with snapshot [A,C] updates A, inserts a
    /// new C at index 1 to give [A,C,B,C], then trims the last two to give [A,C].
    /// </summary>
    private void ApplyFolders(NoteCounts counts)
    {
        for (var i = 0; i < _folders.Count; i++)
        {
            var folder = _folders[i];
            var count = counts.PerFolder.GetValueOrDefault(folder.Id);
            if (i < Folders.Count && Folders[i].Id == folder.Id)
            {
                Folders[i].Name = folder.Name;
                Folders[i].Color = folder.Color;
                Folders[i].Count = count;
            }
            else
            {
                Folders.Insert(i, new NoteFolderNavItemViewModel(this, folder, count));
            }
        }
        while (Folders.Count > _folders.Count)
            Folders.RemoveAt(Folders.Count - 1);
        OnPropertyChanged(nameof(HasFolders));

        // The pickers are rebuilt after the sidebar; RaiseSelection then lets each nav item
        // re-read IsFolderSelected against the current scope and id.
        RebuildFolderOptions();
        RaiseSelection();
    }

    /// <summary>Mantém FolderOptions (editor) e MoveChoices em sincronia com as pastas,
    /// "Sem pasta" no topo — preservando a instância dos itens existentes (o ComboBox compara
    /// referências).</summary>
    private void RebuildFolderOptions()
    {
        // Target order: id 0 ("Sem pasta") first, then the folders in snapshot order.
        var desired = _folders.Select(f => (f.Id, f.Name, f.Color)).Prepend((0L, "Sem pasta", (string?)null)).ToList();

        // First pass drops options whose id is gone; iterating backwards keeps RemoveAt from
        // shifting indices not yet visited.
        for (var i = FolderOptions.Count - 1; i >= 0; i--)
            if (!desired.Any(d => d.Item1 == FolderOptions[i].Id))
                FolderOptions.RemoveAt(i);
        // Second pass aligns by position. An option is replaced only when its name or the presence
        // of a color differs. Trace: [0,A,B] against desired [0,B,A] inserts B at index 1 to give
        // [0,B,A,B], keeps A at index 2, and the trim removes the trailing B.
        for (var i = 0; i < desired.Count; i++)
        {
            var (id, name, color) = desired[i];
            if (i < FolderOptions.Count && FolderOptions[i].Id == id)
            {
                if (FolderOptions[i].Name != name || FolderOptions[i].HasColor != (color is not null))
                    FolderOptions[i] = new FolderChoice(id, name, color);
            }
            else
            {
                FolderOptions.Insert(i, new FolderChoice(id, name, color));
            }
        }
        // A folder that moved earlier was inserted again above; its old entry is trimmed here.
        while (FolderOptions.Count > desired.Count)
            FolderOptions.RemoveAt(FolderOptions.Count - 1);

        // MoveChoices is rebuilt from scratch each time. Its colors are looked up in _folders, so
        // the "Sem pasta" entry gets null.
        MoveChoices.Clear();
        foreach (var choice in FolderOptions)
        {
            // Each PickCommand captures its own choice's id. Picking one moves whichever note is
            // selected at the time it runs.
            MoveChoices.Add(new FolderChoice(choice.Id, choice.Name, _folders.FirstOrDefault(f => f.Id == choice.Id)?.Color)
            {
                PickCommand = new AsyncRelayCommand(() => MoveSelectedAsync(choice.Id)),
            });
        }
    }

    private void ApplyTags(IReadOnlyList<TagCount> tags)
    {
        // Tag comparison is case-insensitive, matching IsTagSelected; if the filtered tag no
        // longer exists, the filter is dropped and the list queried again without it, so it does
        // not stay empty behind a chip that has vanished.
        if (_selectedTag is not null && tags.All(t => !t.Tag.Equals(_selectedTag, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedTag = null; // a tag filtrada saiu do universo (todas as suas notas mudaram) — limpa o chip sumido
            OnPropertyChanged(nameof(HasSelectedTag));
            // With delay 0, DebouncedRefreshAsync reaches RefreshAsync synchronously, which
            // increments _refreshVersion before its first await. This makes the second version
            // check in the running RefreshAsync fail, so it skips its stale list.
            _ = DebouncedRefreshAsync(0);
        }

        TagChips.Clear();
        // Only the first 20 tags get chips, while TagCount below still counts every tag, so
        // HasTags reflects the full set.
        foreach (var tc in tags.Take(20)) // teto de 20 chips
            TagChips.Add(new NoteTagChipViewModel(this, tc.Tag, tc.Count));
        TagCount = tags.Count;
    }

    /// <summary>
    /// Reconciles Items with the query result by id, reusing cards. Trace: Items [X,Y,Z] with list
    /// [Z,X] moves Z from index 2 to 0 to give [Z,X,Y], finds X already at index 1, then trims Y.
    /// </summary>
    private void ApplyItems(IReadOnlyList<Note> list)
    {
        // The selected id is captured before reordering, so the selection can be restored by id
        // afterwards.
        var selectedId = SelectedNote?.Id;

        // reaproveita os cards existentes (menos GC e menos troca de DataTemplate)
        var existing = Items.ToDictionary(i => i.Id);
        for (var i = 0; i < list.Count; i++)
        {
            var n = list[i];
            NoteCardViewModel target;
            if (existing.TryGetValue(n.Id, out var found))
            {
                target = found;
                // A reused card is refreshed from the new note data before being positioned.
                target.Update(n);
            }
            else
            {
                target = new NoteCardViewModel(n, _thumbnails);
            }

            var from = Items.IndexOf(target);
            if (from != i)
            {
                if (from >= 0)
                    Items.Move(from, i);
                else
                    Items.Insert(i, target);
            }
        }
        while (Items.Count > list.Count)
            Items.RemoveAt(Items.Count - 1);

        VisibleCount = Items.Count;

        // If the selected note left the list, the selection becomes null, which sends null to the
        // editor through OnSelectedNoteChanged.
        var sel = selectedId is { } id ? Items.FirstOrDefault(n => n.Id == id) : null;
        // Only assigning when the instance differs keeps the editor from reloading the same card.
        if (!ReferenceEquals(sel, SelectedNote))
            SelectedNote = sel;
    }

    /// <summary>
    /// Not awaited; the editor loads the note, or nothing for null, on its own.
    /// </summary>
    partial void OnSelectedNoteChanged(NoteCardViewModel? value) => Editor.LoadAsync(value?.Id);

    partial void OnSearchTextChanged(string value)
    {
        // 250 ms lets typing settle so each keystroke does not start a query.
        if (IsActive)
            _ = DebouncedRefreshAsync(250); // pesquisa com debounce
    }

    partial void OnScopeChanged(NoteScope value)
    {
        // Any scope other than Folder forgets the folder; SelectFolder sets the id before
        // switching scope, so it survives a change into Folder.
        if (value != NoteScope.Folder)
            _selectedFolderId = null;
        RaiseSelection();
        OnPropertyChanged(nameof(ListTitle));
        if (IsActive)
            _ = DebouncedRefreshAsync(0);
    }

    // ---------- Pastas e tags (sidebar) ----------

    public bool IsFolderSelected(long id) => Scope == NoteScope.Folder && _selectedFolderId == id;

    /// <summary>
    /// When Scope is already Folder the setter would not fire OnScopeChanged, so the selection,
    /// title and refresh are raised here by hand. Otherwise, setting Scope does that work.
    /// </summary>
    public void SelectFolder(long id)
    {
        _selectedFolderId = id;
        if (Scope == NoteScope.Folder)
        {
            RaiseSelection();
            OnPropertyChanged(nameof(ListTitle));
            OnPropertyChanged(nameof(EmptyMessage));
            if (IsActive)
                _ = DebouncedRefreshAsync(0);
        }
        else
        {
            Scope = NoteScope.Folder;
        }
        OnPropertyChanged(nameof(ListTitle));
    }

    private void RaiseSelection()
    {
        foreach (var f in Folders)
            f.RaiseSelectionChanged();
    }

    /// <summary>
    /// Case-insensitive, matching the comparison ApplyTags uses to detect a vanished tag.
    /// </summary>
    public bool IsTagSelected(string tag) => _selectedTag is not null && _selectedTag.Equals(tag, StringComparison.OrdinalIgnoreCase);

    public void SelectTag(string? tag)
    {
        // Passing null clears the filter; the chips are told to re-read IsTagSelected.
        _selectedTag = tag;
        OnPropertyChanged(nameof(HasSelectedTag));
        foreach (var c in TagChips)
            c.RaiseSelectionChanged();
        OnPropertyChanged(nameof(EmptyMessage));
        if (IsActive)
            _ = DebouncedRefreshAsync(0);
    }

    [RelayCommand]
    private void ClearTag() => SelectTag(null);

    // ---------- Pastas: criar / editar / excluir ----------

    [RelayCommand]
    private async Task NewFolderAsync()
    {
        var created = await CreateFolderViaDialogAsync();
        // The new folder becomes the active scope only when creation succeeded.
        if (created is not null)
            SelectFolder(created.Id);
    }

    /// <summary>Abre o diálogo com a próxima cor da paleta e cria a pasta. Null se cancelado ou se o
    /// serviço recusar.</summary>
    public async Task<NoteFolder?> CreateFolderViaDialogAsync()
    {
        // rodízio da paleta pelo número atual de pastas
        var initialColor = NoteColors.Palette[_folders.Count % NoteColors.Palette.Count].Hex;
        // Cycles through the palette by the current folder count; e.g. with 8 palette colors and
        // 10 folders, index 10 % 8 = 2 is used.
        var result = _folderDialog.Ask("Nova pasta", "", initialColor);
        // Null means the dialog was cancelled.
        if (result is null)
            return null;
        try
        {
            // UserMessageException text is shown in a dialog; any other exception propagates to
            // the caller.
            return await _notes.CreateFolderAsync(result.Name, result.Color);
        }
        catch (UserMessageException ex)
        {
            _prompt.Inform(ex.Message, "ClipManager");
            return null;
        }
    }

    public async Task EditFolderAsync(NoteFolderNavItemViewModel nav)
    {
        var result = _folderDialog.Ask("Editar pasta", nav.Name, nav.Color);
        if (result is null)
            return;
        try
        {
            await _notes.UpdateFolderAsync(nav.Id, result.Name, result.Color);
        }
        catch (UserMessageException ex)
        {
            _prompt.Inform(ex.Message, "ClipManager");
        }
    }

    public async Task DeleteFolderAsync(NoteFolderNavItemViewModel nav)
    {
        // The confirmation spells out that contained notes are kept and only lose their folder.
        var message = nav.Count > 0
            ? $"Excluir a pasta \"{nav.Name}\"?\n\nAs {nav.Count} nota(s) NÃO serão apagadas: ficam em \"Sem pasta\"."
            : $"Excluir a pasta \"{nav.Name}\"?";
        if (!_prompt.Confirm(message, "ClipManager"))
            return;
        try
        {
            await _notes.DeleteFolderAsync(nav.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao excluir a pasta de anotações");
            _prompt.Inform("Não foi possível excluir a pasta.", "ClipManager");
        }
    }

    // ---------- Criar notas ----------

    [RelayCommand]
    private async Task NewNoteAsync()
    {
        try
        {
            // The trash has no "Nova nota", so creating from it switches to All first.
            if (Scope == NoteScope.Trash)
                Scope = NoteScope.All;
            // The note goes into the selected folder only in Folder scope; every other scope
            // creates it without a folder.
            var note = await _notes.CreateAsync(Scope == NoteScope.Folder ? _selectedFolderId : null, "", "");
            // Awaited directly rather than debounced, so the new card is already in Items when it
            // is selected on the next line.
            await RefreshAsync();
            SelectedNote = Items.FirstOrDefault(n => n.Id == note.Id);
            // Background priority queues the title focus behind dispatcher work at higher
            // priorities, such as the binding updates from the selection above.
            Application.Current?.Dispatcher.BeginInvoke(Editor.RequestFocusTitle, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao criar a nota");
            _actions.Notify("Não foi possível criar a nota.");
        }
    }

    /// <summary>"Salvar em Anotações ▸ &lt;pasta&gt;" (id -1 = criar nova pasta). Sempre vira nota NOVA.</summary>
    public async Task SaveClipAsync(long itemId, long folderChoiceId)
    {
        try
        {
            // Ids of 0 or below map to no folder; the "new folder" id is handled separately just
            // below.
            long? folderId = folderChoiceId > 0 ? folderChoiceId : null;
            var folderName = _folders.FirstOrDefault(f => f.Id == folderChoiceId)?.Name;
            if (folderChoiceId == FolderChoice.NewFolderId)
            {
                var created = await CreateFolderViaDialogAsync();
                if (created is null)
                    return; // cancelou: nada foi salvo
                folderId = created.Id;
                folderName = created.Name;
            }
            // Saving always creates a new note from the clipboard item; an existing note is never
            // updated.
            await _notes.CreateFromClipboardItemAsync(itemId, folderId);
            _actions.Notify(folderName is null ? "Salvo em Anotações (sem pasta)" : $"Salvo em Anotações › {folderName}");
        }
        catch (UserMessageException ex)
        {
            _actions.Notify(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao salvar o item nas anotações");
            _actions.Notify("Não foi possível salvar o item nas anotações.");
        }
    }

    // ---------- Ações de nota (lista / corpo sem foco) ----------

    [RelayCommand]
    private Task TogglePinAsync(NoteCardViewModel? card) =>
        card is null ? Task.CompletedTask : RunAsync(() => _notes.SetPinnedAsync(card.Id, !card.IsPinned), "fixar a nota");

    [RelayCommand]
    private Task ToggleFavoriteAsync(NoteCardViewModel? card) =>
        card is null ? Task.CompletedTask : RunAsync(() => _notes.SetFavoriteAsync(card.Id, !card.IsFavorite), "favoritar a nota");

    [RelayCommand]
    private Task DeleteNoteAsync(NoteCardViewModel? card) => card is null ? Task.CompletedTask
        : RunAsync(async () =>
        {
            // The flush must finish before deletion; otherwise a pending editor save could write
            // over the deleted note.
            if (card.Id == Editor.NoteId)
                await Editor.FlushAsync(); // não deixa o editor gravar por cima da nota excluída
            await _notes.DeleteAsync(card.Id);
            _actions.Notify("Nota movida para a lixeira");
        }, "excluir a nota");

    [RelayCommand]
    private Task RestoreNoteAsync(NoteCardViewModel? card) =>
        card is null ? Task.CompletedTask : RunAsync(async () =>
        {
            await _notes.RestoreAsync(card.Id);
            _actions.Notify("Nota restaurada");
        }, "restaurar a nota");

    [RelayCommand]
    private Task DeleteNoteForeverAsync(NoteCardViewModel? card)
    {
        // Nothing runs without a card and an explicit confirmation.
        if (card is null || !_prompt.Confirm("Excluir esta nota definitivamente? Esta ação não pode ser desfeita.", "ClipManager"))
            return Task.CompletedTask;
        return RunAsync(async () =>
        {
            await _notes.DeletePermanentlyAsync(card.Id);
            _actions.Notify("Nota excluída definitivamente");
        }, "excluir a nota");
    }

    [RelayCommand]
    private Task EmptyTrashAsync()
    {
        if (!_prompt.Confirm("Esvaziar a lixeira de anotações? As notas serão excluídas definitivamente.", "ClipManager"))
            return Task.CompletedTask;
        return RunAsync(async () =>
        {
            await _notes.EmptyTrashAsync();
            _actions.Notify("Lixeira de anotações esvaziada");
        }, "esvaziar a lixeira");
    }

    /// <summary>
    /// Acts on the current selection; with none, it is a no-op.
    /// </summary>
    private Task MoveSelectedAsync(long folderId)
    {
        var card = SelectedNote;
        if (card is null)
            return Task.CompletedTask;
        return RunAsync(async () =>
        {
            // Choice id 0 is sent as null, meaning no folder.
            await _notes.SetFolderAsync(card.Id, folderId == 0 ? null : folderId);
            // The name is read from the current _folders snapshot for the notification; 0 uses the
            // fixed "Sem pasta" text instead.
            var folder = _folders.FirstOrDefault(f => f.Id == folderId)?.Name;
            _actions.Notify(folderId == 0 ? "Nota movida para \"Sem pasta\"" : $"Nota movida para \"{folder}\"");
        }, "mover a nota");
    }

    /// <summary>
    /// Shared wrapper for note actions. UserMessageException text is shown as-is, and any other
    /// failure is logged and reported as "Não foi possível " plus the description.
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
            _actions.Notify("Não foi possível " + description + ".");
        }
    }

    public void Dispose()
    {
        // The flag is set first, so callbacks already posted to _ui return without touching the
        // collections.
        _disposed = true;
        _notes.Changed -= OnNotesChanged;
        CtsExtensions.CancelAndDispose(ref _debounce);
    }
}
