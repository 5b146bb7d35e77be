using System.Collections.ObjectModel;
using ClipManager.App.Services;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.ViewModels;

/// <summary>
/// Janela principal: modo Recortes/Anotações, navegação (escopos e categorias), busca e filtros do
/// histórico, lista, ações do item, pausa e destino da captura, e a linha de status.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly IClipboardHistoryService _history;
    private readonly ICategoryService _categories;
    private readonly ICaptureState _capture;
    private readonly ISettingsService _settings;
    private readonly IUserPrompt _prompt;
    private readonly IAppShell _shell;
    private readonly ItemActions _actions;
    private readonly PreviewService _preview;
    private readonly ThumbnailCache _thumbnails;
    private readonly ILogger<MainViewModel> _logger;
    private readonly SynchronizationContext _ui;
    private CancellationTokenSource? _debounce;
    private long? _selectedCategoryId;
    private int _version;

    public MainViewModel(
        IClipboardHistoryService history,
        ICategoryService categories,
        ICaptureState capture,
        ISettingsService settings,
        IUserPrompt prompt,
        IAppShell shell,
        ItemActions actions,
        PreviewService preview,
        ThumbnailCache thumbnails,
        ItemDetailsViewModel details,
        NotesViewModel notes,
        CategoryCatalog catalog,
        ILogger<MainViewModel> logger)
    {
        _history = history;
        _categories = categories;
        _capture = capture;
        _settings = settings;
        _prompt = prompt;
        _shell = shell;
        _actions = actions;
        _preview = preview;
        _thumbnails = thumbnails;
        _logger = logger;
        Details = details;
        Notes = notes;
        Catalog = catalog;
        // Captured from the constructing thread. Handlers for events that may fire on other
        // threads post through it.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();

        // The backing fields are set directly, so OnIsPausedChanged and OnCaptureTargetIdChanged
        // do not write these values back to the capture state.
        _isPaused = capture.IsPaused;
        // A null target is held as 0, the id of the default choice.
        _captureTargetId = capture.TargetCategoryId ?? 0;

        _history.Changed += OnHistoryChanged;
        _capture.Changed += OnCaptureChanged;
        _shell.NotesRequested += OnNotesRequested;
        _actions.Notified += OnNotified;
        Catalog.Changed += OnCatalogChanged;
        Notes.FoldersChanged += OnFoldersChanged;

        // Called once here, so the navigation and note lists are filled from what the catalog and
        // notes already hold, before any Changed event.
        OnCatalogChanged(null, EventArgs.Empty);
        OnFoldersChanged(null, EventArgs.Empty);
        // Neither load is awaited. ReloadAsync logs its own failures.
        _ = Notes.InitializeAsync();
        _ = ReloadAsync();
    }

    public ItemDetailsViewModel Details { get; }
    public NotesViewModel Notes { get; }
    public CategoryCatalog Catalog { get; }

    public ObservableCollection<ClipboardItemViewModel> Items { get; } = new();
    public ObservableCollection<CategoryNavItemViewModel> Categories { get; } = new();

    /// <summary>"Salvar em Anotações": "Sem pasta", as pastas e "Nova pasta…".</summary>
    public ObservableCollection<FolderChoice> SaveToNotesChoices { get; } = new();

    public IReadOnlyList<KeyValuePair<FilterKind, string>> FilterOptions { get; } =
    [
        new(FilterKind.All, "Todos"),
        new(FilterKind.Text, "Texto"),
        new(FilterKind.Image, "Imagens"),
        new(FilterKind.Today, "Hoje"),
        new(FilterKind.Last7Days, "Últimos 7 dias"),
    ];

    [ObservableProperty] private AppMode _mode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrashScope))]
    private ItemScope _scope = ItemScope.All;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private FilterKind _filter;
    [ObservableProperty] private ClipboardItemViewModel? _selectedItem;
    [ObservableProperty] private int _historyCount;
    [ObservableProperty] private int _pinnedCount;
    [ObservableProperty] private int _favoritesCount;
    [ObservableProperty] private int _trashCount;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private long _captureTargetId;

    public bool IsTrashScope => Scope == ItemScope.Trash;

    // ------------------------------------------------------------ lista

    private async Task ReloadAsync()
    {
        var version = ++_version;
        try
        {
            // Today starts at local midnight. Last7Days is a rolling window: at 15:00 it starts at
            // 15:00 seven days earlier.
            var query = new ItemQuery
            {
                Scope = Scope,
                CategoryId = _selectedCategoryId,
                Search = SearchText,
                Type = Filter switch
                {
                    FilterKind.Text => ClipboardItemType.Text,
                    FilterKind.Image => ClipboardItemType.Image,
                    _ => null,
                },
                Since = Filter switch
                {
                    FilterKind.Today => new DateTimeOffset(DateTime.Today),
                    FilterKind.Last7Days => DateTimeOffset.Now.AddDays(-7),
                    _ => null,
                },
            };
            var models = await _history.QueryAsync(query);
            var counts = await _history.GetNavigationCountsAsync();
            // A newer reload started meanwhile; its result wins.
            if (version != _version)
            {
                return;
            }

            // Rows are reconciled in place, so the selected row (and a text being edited in the
            // panel) survives a reload; rows no longer returned are trimmed from the end.
            var existing = Items.ToDictionary(i => i.Id);
            for (var i = 0; i < models.Count; i++)
            {
                if (existing.TryGetValue(models[i].Id, out var row))
                {
                    row.Update(models[i]);
                    // IndexOf is needed because earlier inserts and moves shift positions. Items
                    // [A, B] with models [B, C]: B moves to 0, C is inserted at 1, and A is
                    // trimmed.
                    var from = Items.IndexOf(row);
                    if (from != i)
                    {
                        Items.Move(from, i);
                    }
                }
                else
                {
                    Items.Insert(i, new ClipboardItemViewModel(models[i], _thumbnails));
                }
            }
            while (Items.Count > models.Count)
            {
                Items.RemoveAt(Items.Count - 1);
            }
            // The selected item may have changed (pin, title, category): the panel reads it again.
            if (SelectedItem is { } selected && Items.Contains(selected))
            {
                await Details.LoadAsync(selected.Id);
            }

            // Counts change only when this reload is still the newest.
            HistoryCount = counts.History;
            PinnedCount = counts.Pinned;
            FavoritesCount = counts.Favorites;
            TrashCount = counts.Trash;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao carregar o histórico");
        }
    }

    private async Task DebouncedReloadAsync(int delayMs)
    {
        // Each call replaces the previous token source. A cancelled delay ends quietly in the
        // catch without reloading.
        var cts = CtsExtensions.Renew(ref _debounce);
        try
        {
            await Task.Delay(delayMs, cts.Token);
            await ReloadAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// History changes may come from any thread. They are posted to the UI context and debounced by
    /// 100 ms.
    /// </summary>
    private void OnHistoryChanged(object? sender, HistoryChangedEventArgs e) =>
        _ui.Post(_ => _ = DebouncedReloadAsync(100), null);

    /// <summary>
    /// Search edits share the same debounce token as history changes, with a 200 ms delay.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = DebouncedReloadAsync(200);

    /// <summary>
    /// A filter change reloads at once, without the debounce.
    /// </summary>
    partial void OnFilterChanged(FilterKind value) => _ = ReloadAsync();

    partial void OnSelectedItemChanged(ClipboardItemViewModel? value) => _ = Details.LoadAsync(value?.Id);

    partial void OnScopeChanged(ItemScope value)
    {
        if (value != ItemScope.Category)
        {
            // Leaving the Category scope forgets the selected category.
            _selectedCategoryId = null;
        }
        RaiseCategorySelection();
        _ = ReloadAsync();
    }

    partial void OnModeChanged(AppMode value)
    {
        if (value == AppMode.Notes)
        {
            Notes.Activate();
        }
        else
        {
            Notes.Deactivate();
        }
    }

    private void OnNotesRequested() => _ui.Post(_ => Mode = AppMode.Notes, null);

    private void OnNotified(string message) => _ui.Post(_ => StatusText = message, null);

    // ------------------------------------------------------------ categorias

    public bool IsCategorySelected(long id) => Scope == ItemScope.Category && _selectedCategoryId == id;

    public void SelectCategory(long id)
    {
        // In the Category scope, assigning Scope would not change it and OnScopeChanged would not
        // run, so the selection refresh and the reload are triggered here.
        _selectedCategoryId = id;
        if (Scope == ItemScope.Category)
        {
            RaiseCategorySelection();
            _ = ReloadAsync();
        }
        else
        {
            Scope = ItemScope.Category;
        }
    }

    private void RaiseCategorySelection()
    {
        foreach (var category in Categories)
        {
            category.RaiseSelectionChanged();
        }
    }

    private void OnCatalogChanged(object? sender, EventArgs e)
    {
        // The navigation items are rebuilt from scratch each time. A category with no entry in
        // Counts shows 0.
        Categories.Clear();
        foreach (var category in Catalog.Categories)
        {
            Categories.Add(new CategoryNavItemViewModel(this, category.Id, category.Name, Catalog.Counts.GetValueOrDefault(category.Id)));
        }
        // The catalog replaces entries on rename and adds new ones, so each pass fills the new ones.
        foreach (var choice in Catalog.Choices.Where(c => c.PickCommand is null))
        {
            // Choice 0 means no category and is sent as null. The command acts on whatever item is
            // selected when it runs.
            choice.PickCommand = new AsyncRelayCommand(() => SelectedItem is { } item
                ? _actions.SetCategoryAsync(item.Id, choice.Id == 0 ? null : choice.Id, choice.Name)
                : Task.CompletedTask);
        }
        // The selected category was deleted: back to the whole history.
        if (Scope == ItemScope.Category && Catalog.Categories.All(c => c.Id != _selectedCategoryId))
        {
            // Setting Scope runs OnScopeChanged, which clears the category id and reloads.
            Scope = ItemScope.All;
        }
        // The capture target was deleted: back to no target, or every capture would fail.
        if (_capture.TargetCategoryId is { } target && Catalog.Categories.All(c => c.Id != target))
        {
            _capture.TargetCategoryId = null;
        }
    }

    [RelayCommand]
    private async Task NewCategoryAsync()
    {
        var name = _prompt.Ask("Nova categoria", "Nome da categoria:");
        // A null answer means the prompt was cancelled.
        if (name is null)
        {
            return;
        }
        try
        {
            await _categories.CreateAsync(name);
        }
        catch (CategoryException ex)
        {
            // Only CategoryException is handled here. Other exceptions are not caught.
            _prompt.Inform(ex.Message);
        }
    }

    public async Task RenameCategoryAsync(CategoryNavItemViewModel category)
    {
        var name = _prompt.Ask("Renomear categoria", "Novo nome:", category.Name);
        if (name is null)
        {
            return;
        }
        try
        {
            await _categories.RenameAsync(category.Id, name);
            // Reloaded so the rows show the new category name.
            await ReloadAsync();
        }
        catch (CategoryException ex)
        {
            _prompt.Inform(ex.Message);
        }
    }

    public async Task DeleteCategoryAsync(CategoryNavItemViewModel category)
    {
        if (!_prompt.Confirm($"Excluir a categoria \"{category.Name}\"?\n\nOs itens dela voltam para o Histórico."))
        {
            return;
        }
        try
        {
            await _categories.DeleteAsync(category.Id);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao excluir a categoria");
            _prompt.Inform("Não foi possível excluir a categoria.");
        }
    }

    // ------------------------------------------------------------ captura

    private void OnCaptureChanged(object? sender, EventArgs e) => _ui.Post(_ =>
    {
        IsPaused = _capture.IsPaused;
        // These assignments run OnIsPausedChanged and OnCaptureTargetIdChanged only when a value
        // differs, and those handlers write the value back to the capture state.
        CaptureTargetId = _capture.TargetCategoryId ?? 0;
    }, null);

    partial void OnIsPausedChanged(bool value) => _capture.IsPaused = value;

    /// <summary>
    /// 0 maps back to null, matching the default choice.
    /// </summary>
    partial void OnCaptureTargetIdChanged(long value) => _capture.TargetCategoryId = value == 0 ? null : value;

    // ------------------------------------------------------------ anotações

    private void OnFoldersChanged(object? sender, EventArgs e)
    {
        SaveToNotesChoices.Clear();
        // "Nova pasta…" is always the last choice, with FolderChoice.NewFolderId.
        foreach (var option in Notes.FolderOptions.Append(new FolderChoice(FolderChoice.NewFolderId, "Nova pasta…", null)))
        {
            var folderId = option.Id;
            var color = Notes.Folders.FirstOrDefault(f => f.Id == folderId)?.Color;
            SaveToNotesChoices.Add(new FolderChoice(folderId, option.Name, color)
            {
                PickCommand = new AsyncRelayCommand(() => SelectedItem is { } item ? Notes.SaveClipAsync(item.Id, folderId) : Task.CompletedTask),
            });
        }
    }

    // ------------------------------------------------------------ ações do item selecionado

    private Task Run(Func<long, Task> action) => SelectedItem is { } item ? action(item.Id) : Task.CompletedTask;

    [RelayCommand] private Task CopyAsync() => Run(_actions.CopyAsync);
    [RelayCommand] private Task UseAsync() => Run(_actions.UseAsync);
    [RelayCommand] private Task PasteAsync() => Run(id => _actions.PasteAsync(id));
    [RelayCommand] private Task OpenAsync() => Run(_preview.OpenAsync);
    /// <summary>
    /// The new state is the inverse of what the selected row currently shows.
    /// </summary>
    [RelayCommand] private Task TogglePinAsync() => Run(id => _actions.SetPinnedAsync(id, !SelectedItem!.IsPinned));
    [RelayCommand] private Task ToggleFavoriteAsync() => Run(id => _actions.SetFavoriteAsync(id, !SelectedItem!.IsFavorite));
    [RelayCommand] private Task SaveAsAsync() => Run(id => _actions.ExportAsync(id));
    [RelayCommand] private Task DeleteAsync() => Run(_actions.DeleteAsync);
    [RelayCommand] private Task RestoreAsync() => Run(_actions.RestoreAsync);
    [RelayCommand] private Task DeleteForeverAsync() => Run(_actions.DeleteForeverAsync);
    [RelayCommand] private Task EmptyTrashAsync() => _actions.EmptyTrashAsync();

    /// <summary>Renomear: o item fica selecionado e o painel abre a edição do título.</summary>
    [RelayCommand]
    private void Rename()
    {
        if (SelectedItem is not null)
        {
            Details.RequestTitleEdit();
        }
    }

    /// <summary>Duplo clique num item, conforme a configuração.</summary>
    public Task ActivateSelectedAsync() => _settings.Current.DoubleClickAction switch
    {
        DoubleClickAction.CopyAndPaste => PasteAsync(),
        DoubleClickAction.OpenDetails => OpenAsync(),
        _ => CopyAsync(),
    };

    [RelayCommand] private void OpenSettings() => _shell.RequestSettings();
    [RelayCommand] private void OpenQuickPopup() => _shell.RequestQuickPopup();

    public void Dispose()
    {
        _history.Changed -= OnHistoryChanged;
        _capture.Changed -= OnCaptureChanged;
        _shell.NotesRequested -= OnNotesRequested;
        _actions.Notified -= OnNotified;
        Catalog.Changed -= OnCatalogChanged;
        Notes.FoldersChanged -= OnFoldersChanged;
        // Cancels any pending debounced reload, so it does not run after disposal.
        CtsExtensions.CancelAndDispose(ref _debounce);
    }
}
