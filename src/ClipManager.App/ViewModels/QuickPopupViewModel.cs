/*
 * Drives a popup window that is reused across openings and lists clipboard history. It loads up to
 * 50 items for the current scope (recent, pinned or favorites), plus up to 30 pinned and 30
 * favorite items for the side panels, and exposes commands to copy, paste, delete or pin an item.
 * Queries run off the UI thread and post their results to the captured synchronization context. A
 * generation counter drops any load that a newer load or disposal has overtaken. Search typing and
 * history change events share one debounce token source. While IsOpen is false, history changes
 * cause no reload.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClipManager.App.Services;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.ViewModels;

/// <summary>
/// ViewModel da janela de acesso rápido. Como é reusada para
/// cada invocação do atalho, usa um contador de geração (_version) para descartar
/// queries obsoletas sem depender de mutex.
/// </summary>
public sealed partial class QuickPopupViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Caps only the main list query; the pinned and favorite side panels use their own limit of
    /// 30.
    /// </summary>
    private const int MaxItems = 50;

    private readonly IClipboardHistoryService _history;
    private readonly ThumbnailCache _thumbnails;
    private readonly ItemActions _actions;
    private readonly ISettingsService _settings;
    private readonly ILogger<QuickPopupViewModel> _logger;
    /// <summary>
    /// Captured at construction; with no current context it falls back to a default
    /// SynchronizationContext, whose Post runs callbacks on the thread pool.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Shared by search-driven and history-driven reloads; it is renewed on each debounced load and
    /// cancelled explicitly in ResetAndLoadAsync and Dispose.
    /// </summary>
    private CancellationTokenSource? _debounce;
    private CancellationTokenSource? _hintClear;
    /// <summary>
    /// Incremented at the start of every LoadAsync; each load keeps its own value and abandons its
    /// results once the field has moved on.
    /// </summary>
    private int _version;
    private bool _disposed;

    /// <summary>Itens do escopo atual.</summary>
    public ObservableCollection<ClipboardItemViewModel> Items { get; } = new();

    /// <summary>Itens fixados, usados no painel "Fixados" da janela.</summary>
    public ObservableCollection<ClipboardItemViewModel> PinnedItems { get; } = new();

    /// <summary>Itens favoritados, usados no painel "Favoritos" da janela.</summary>
    public ObservableCollection<ClipboardItemViewModel> FavoriteItems { get; } = new();

    /// <summary>
    /// Each change runs OnSearchTextChanged, which schedules a debounced reload 120 ms later that
    /// selects the first item.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(EmptyMessage))] private string _searchText = "";
    [ObservableProperty] private ClipboardItemViewModel? _selectedItem;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsEmpty), nameof(EmptyMessage))] private int _itemCount;
    [ObservableProperty] private string? _hint;
    [ObservableProperty] private int _pinnedCount;
    [ObservableProperty] private int _favoritesCount;
    /// <summary>
    /// Changing the scope does not reload by itself; SetScopeAsync and ResetAndLoadAsync call
    /// LoadAsync afterwards.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsRecentScope), nameof(IsPinnedScope), nameof(IsFavoritesScope), nameof(ScopeTitle), nameof(EmptyMessage))] private QuickPopupScope _currentScope = QuickPopupScope.Recent;

    public QuickPopupViewModel(
        IClipboardHistoryService history,
        ThumbnailCache thumbnails,
        ItemActions actions,
        ISettingsService settings,
        ILogger<QuickPopupViewModel> logger)
    {
        _history = history;
        _thumbnails = thumbnails;
        _actions = actions;
        _settings = settings;
        _logger = logger;
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Removed in Dispose; otherwise the history service's event would keep this instance
        // reachable and keep invoking it.
        _history.Changed += OnHistoryChanged;
    }

    public event EventHandler? CloseRequested;

    /// <summary>Indica se a popup está visível no momento; invalidações após o fechamento são ignoradas.</summary>
    public bool IsOpen { get; set; }

    /// <summary>Recarrega e seleciona o primeiro item - usado a cada abertura da popup.</summary>
    public async Task ResetAndLoadAsync()
    {
        _debounce?.Cancel();
        if (SearchText.Length != 0)
        {
            // This assignment starts a new debounced load synchronously, and that load renews
            // _debounce before its first await, so the second Cancel below hits that new token;
            // the direct LoadAsync at the end then does the only reload.
            SearchText = "";
            _debounce?.Cancel();
        }
        CurrentScope = QuickPopupScope.Recent;
        Hint = null;
        // Both properties read settings that may have changed while the popup was closed, so they
        // are re-raised on every opening.
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(OpenMainTooltip));
        await LoadAsync(selectFirst: true);
    }

    public bool IsRecentScope => CurrentScope == QuickPopupScope.Recent;
    public bool IsPinnedScope => CurrentScope == QuickPopupScope.Pinned;
    public bool IsFavoritesScope => CurrentScope == QuickPopupScope.Favorites;
    public string ScopeTitle => CurrentScope switch
    {
        QuickPopupScope.Pinned => "Fixados",
        QuickPopupScope.Favorites => "Favoritos",
        _ => "Recentes",
    };

    public bool IsEmpty => ItemCount == 0;

    public string EmptyMessage
    {
        get
        {
            // Whitespace-only search text counts as no search here, even though the query still
            // receives SearchText unchanged.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                return "Nenhum item encontrado.";
            }

            return CurrentScope switch
            {
                QuickPopupScope.Pinned => "Nenhum item fixado.",
                QuickPopupScope.Favorites => "Nenhum item favorito.",
                _ => "Nada copiado ainda. Copie algo e ele aparecerá aqui.",
            };
        }
    }

    public string FooterText
    {
        get
        {
            if (!string.IsNullOrEmpty(Hint))
            {
                return Hint;
            }

            // Labels swap with the setting: with Paste, the footer reads "Enter colar · Ctrl+Enter
            // usar"; otherwise the two are reversed, matching ActivateSelectedAsync.
            var enterPastes = _settings.Current.QuickPopupEnter == QuickPopupEnterAction.Paste;
            return $"↑↓ navegar · Enter {(enterPastes ? "colar" : "usar")} · Ctrl+Enter {(enterPastes ? "usar" : "colar")} · Esc fechar";
        }
    }

    /// <summary>Atraso antes do reload, para não recarregar a lista a cada tecla digitada.</summary>
    private async Task DebouncedLoadAsync(int delayMs, bool selectFirst)
    {
        var cts = CtsExtensions.Renew(ref _debounce);
        try
        {
            // Cancellation can only interrupt the delay; once LoadAsync starts, it queries with
            // CancellationToken.None and relies on the version checks instead.
            await Task.Delay(delayMs, cts.Token);
            await LoadAsync(selectFirst);
        }
        catch (OperationCanceledException)
        {
            // nova query superou esta antes de executar - comportamento esperado
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao atualizar o Quick Popup");
        }
    }

    private async Task LoadAsync(bool selectFirst)
    {
        // Example: load A takes version 5, then load B takes 6; when A's query returns it sees 6 ≠
        // 5 and exits without touching the collections.
        var version = ++_version;
        var query = CurrentScope switch
        {
            QuickPopupScope.Pinned => new ItemQuery { Scope = ItemScope.Pinned, Search = SearchText, Take = MaxItems },
            QuickPopupScope.Favorites => new ItemQuery { Scope = ItemScope.Favorites, Search = SearchText, Take = MaxItems },
            _ => new ItemQuery { Scope = ItemScope.All, PinnedFirst = false, Search = SearchText, Take = MaxItems },
        };
        var models = await _history.QueryAsync(query, CancellationToken.None);

        // Checked before the two side-panel queries so a stale load skips them entirely.
        if (version != _version || _disposed)
        {
            return;
        }

        var pinnedModels = await _history.QueryAsync(new ItemQuery
        {
            Scope = ItemScope.Pinned,
            Take = 30,
        }, CancellationToken.None);

        var favModels = await _history.QueryAsync(new ItemQuery
        {
            Scope = ItemScope.Favorites,
            Take = 30,
        }, CancellationToken.None);

        // Checked again because two more awaits have passed since the first check.
        if (version != _version || _disposed)
        {
            return;
        }

        // Read before posting; with selectFirst true no id is kept and the first item is selected.
        var keepId = selectFirst ? null : SelectedItem?.Id;
        _ui.Post(_ =>
        {
            // Checked a third time on the UI context, since a newer load or Dispose can run
            // between Post and this callback.
            if (version != _version || _disposed)
            {
                return;
            }

            Items.Clear();
            foreach (var item in models)
            {
                Items.Add(new ClipboardItemViewModel(item, _thumbnails));
            }
            ItemCount = Items.Count;

            PinnedItems.Clear();
            foreach (var item in pinnedModels)
            {
                PinnedItems.Add(new ClipboardItemViewModel(item, _thumbnails));
            }
            PinnedCount = PinnedItems.Count;

            FavoriteItems.Clear();
            foreach (var item in favModels)
            {
                FavoriteItems.Add(new ClipboardItemViewModel(item, _thumbnails));
            }
            FavoritesCount = FavoriteItems.Count;

            // If the kept item is no longer in the list, selection falls back to the first item;
            // an empty list leaves SelectedItem null.
            SelectedItem = keepId is { } id
                ? Items.FirstOrDefault(i => i.Id == id) ?? Items.FirstOrDefault()
                : Items.FirstOrDefault();
        }, null);
    }

    /// <summary>
    /// The event may arrive on any thread; posting makes the IsOpen and _disposed checks and the
    /// debounce start run on the UI context, and the 100 ms reload keeps the current selection.
    /// </summary>
    private void OnHistoryChanged(object? sender, HistoryChangedEventArgs e)
    {
        _ui.Post(_ =>
        {
            if (!_disposed && IsOpen)
            {
                _ = DebouncedLoadAsync(100, selectFirst: false);
            }
        }, null);
    }

    partial void OnSearchTextChanged(string value) => _ = DebouncedLoadAsync(120, selectFirst: true);

    partial void OnHintChanged(string? value) => OnPropertyChanged(nameof(FooterText));

    [RelayCommand]
    public async Task SetScopeAsync(QuickPopupScope scope)
    {
        // Re-selecting the active scope is a no-op, so it neither reloads nor resets the
        // selection.
        if (CurrentScope == scope)
        {
            return;
        }

        CurrentScope = scope;
        await LoadAsync(selectFirst: true);
    }

    [RelayCommand]
    public Task ShowRecentAsync() => SetScopeAsync(QuickPopupScope.Recent);

    [RelayCommand]
    public Task ShowPinnedAsync() => SetScopeAsync(QuickPopupScope.Pinned);

    [RelayCommand]
    public Task ShowFavoritesAsync() => SetScopeAsync(QuickPopupScope.Favorites);

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? OpenMainRequested;

    [RelayCommand]
    private void OpenMain() => OpenMainRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Tooltip do botão, com o atalho atual de "Abrir o ClipManager" entre parênteses.</summary>
    public string OpenMainTooltip
    {
        get
        {
            // An unparsable or invalid hotkey setting yields the default gesture, and the shortcut
            // text is appended only when the chosen gesture reports itself valid.
            var gesture = HotkeyGesture.TryParse(_settings.Current.OpenMainHotkey, out var g) && g.IsValid(out _) ? g : default;
            return gesture.IsValid(out _) ? $"Abrir o ClipManager ({gesture.DisplayText})" : "Abrir o ClipManager";
        }
    }

    [RelayCommand]
    public async Task UseItemAsync(ClipboardItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // Closes only after the copy completes, whereas PasteItemAsync raises CloseRequested
        // before the paste starts.
        await _actions.CopyAsync(item.Id);
        Close();
    }

    [RelayCommand]
    public async Task PasteItemAsync(ClipboardItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Close();
        await _actions.PasteAsync(item.Id, hideMainWindow: false);
    }

    [RelayCommand]
    private Task DeleteItemAsync(ClipboardItemViewModel? item) => item is null ? Task.CompletedTask : _actions.DeleteAsync(item.Id);

    /// <summary>
    /// The new state is the opposite of the IsPinned value held by this view model, not a fresh
    /// read from history.
    /// </summary>
    [RelayCommand]
    private Task TogglePinItemAsync(ClipboardItemViewModel? item) => item is null ? Task.CompletedTask : _actions.SetPinnedAsync(item.Id, !item.IsPinned);

    /// <summary>Mapeia o Enter configurado (paste/use) para a ação correspondente.</summary>
    public Task ActivateSelectedAsync(bool alternate)
    {
        var item = SelectedItem;
        if (item is null)
        {
            return Task.CompletedTask;
        }

        // The alternate gesture (Ctrl+Enter in the footer) inverts the configured action, so Paste
        // becomes Use and vice versa.
        var enterPastes = _settings.Current.QuickPopupEnter == QuickPopupEnterAction.Paste;
        if (alternate)
        {
            enterPastes = !enterPastes;
        }

        return enterPastes ? PasteItemAsync(item) : UseItemAsync(item);
    }

    /// <summary>Remove o item selecionado sem sair da janela; itens protegidos só são removidos com force.</summary>
    public async Task DeleteSelectedAsync(bool force)
    {
        var item = SelectedItem;
        if (item is null)
        {
            return;
        }

        if (item.IsProtected && !force)
        {
            // Awaiting the hint means this method completes only after the 3.5 s delay ends or a
            // newer hint cancels it.
            await ShowHintAsync("Item protegido (fixado, favorito ou categorizado). Use Shift+Delete para enviar à lixeira.");
            return;
        }

        // Taken before removal so the neighbour can be selected: with 5 items and index 4 deleted,
        // 4 remain and Min(4, 3) selects index 3, the new last item.
        var index = Items.IndexOf(item);
        await _actions.DeleteAsync(item.Id);
        // o evento do histórico recarrega a lista; a remoção local evita reselecionar o próprio item
        Items.Remove(item);
        ItemCount = Items.Count;
        if (Items.Count > 0)
        {
            SelectedItem = Items[Math.Min(index, Items.Count - 1)];
        }
    }

    private async Task ShowHintAsync(string text)
    {
        // Each hint gets a new token; when a newer hint cancels this one, the old delay ends
        // without clearing the newer text.
        var cts = CtsExtensions.Renew(ref _hintClear);
        Hint = text;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3.5), cts.Token);
            Hint = null;
        }
        catch (OperationCanceledException)
        {
            // uma nova dica substituiu esta - a antiga é descartada
        }
    }

    public void Dispose()
    {
        // Set first so in-flight loads and already posted callbacks see it and stop before
        // touching the collections.
        _disposed = true;
        _history.Changed -= OnHistoryChanged;
        CtsExtensions.CancelAndDispose(ref _debounce);
        CtsExtensions.CancelAndDispose(ref _hintClear);
    }
}
