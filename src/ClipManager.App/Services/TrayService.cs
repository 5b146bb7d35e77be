/*
 * Shows the tray icon and its context menu, whose items forward to AppShell, the capture state and
 * the item actions. Show builds the menu, subscribes to capture-state, catalog and settings
 * changes, which all queue Refresh, and to history changes, which queue a rebuild of the
 * recent-items submenu. Refresh relabels the pause item, the quick-popup hotkey, the
 * capture-target submenu and the tooltip. Recent items are loaded asynchronously, and a version
 * counter makes sure only the newest query fills the submenu. Dispose removes every subscription
 * and disposes the icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using ClipManager.App.ViewModels;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

using H.NotifyIcon;

namespace ClipManager.App.Services;

/// <summary>
/// Ícone de bandeja (H.NotifyIcon) e menu contextual: duplo clique abre a janela;
/// o menu dá acesso ao histórico recente, à pausa e ao destino da captura,
/// às configurações e à saída.
/// </summary>
public sealed class TrayService : ITrayService, IDisposable
{
    private readonly AppShell _shell;
    private readonly ICaptureState _captureState;
    private readonly CategoryCatalog _catalog;
    private readonly ISettingsService _settings;
    private readonly IClipboardHistoryService _history;
    private readonly ItemActions _actions;

    private TaskbarIcon? _icon;
    private MenuItem? _pauseItem;
    private MenuItem? _targetMenu;
    private MenuItem? _quickItem;
    private MenuItem? _recentMenu;
    /// <summary>
    /// Each recent query takes the next number, and a result is applied only if no newer query has
    /// started since.
    /// </summary>
    private int _recentVersion;
    /// <summary>
    /// Coalesces a burst of history changes into one queued refresh.
    /// </summary>
    private bool _recentPending;

    public TrayService(AppShell shell, ICaptureState captureState, CategoryCatalog catalog,
        ISettingsService settings, IClipboardHistoryService history, ItemActions actions)
    {
        _shell = shell;
        _captureState = captureState;
        _catalog = catalog;
        _settings = settings;
        _history = history;
        _actions = actions;
    }

    // -- ciclo de vida --------------------------------------------------------

    public void Show()
    {
        _pauseItem = new MenuItem();
        _pauseItem.Click += (_, _) => _captureState.IsPaused = !_captureState.IsPaused;

        _targetMenu = new MenuItem { Header = "Capturar para" };

        _quickItem = new MenuItem();
        _quickItem.Click += (_, _) => _shell.RequestQuickPopup();

        _recentMenu = new MenuItem { Header = "Histórico recente" };

        var notesItem = new MenuItem { Header = "Anotações" };
        // Requests the Notes tab first, then shows the main window.
        notesItem.Click += (_, _) => { _shell.RequestNotes(); _shell.ShowMainWindow(); };

        var openItem = new MenuItem { Header = "Abrir ClipManager", FontWeight = FontWeights.SemiBold };
        openItem.Click += (_, _) => _shell.ShowMainWindow();

        var settingsItem = new MenuItem { Header = "Configurações" };
        settingsItem.Click += (_, _) => _shell.RequestSettings();

        var exitItem = new MenuItem { Header = "Sair" };
        exitItem.Click += (_, _) => _shell.Exit();

        var menu = new ContextMenu();
        menu.Items.Add(openItem);
        menu.Items.Add(_quickItem);
        menu.Items.Add(_recentMenu);
        menu.Items.Add(notesItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_pauseItem);
        menu.Items.Add(_targetMenu);
        menu.Items.Add(new Separator());
        menu.Items.Add(settingsItem);
        menu.Items.Add(exitItem);

        _icon = new TaskbarIcon
        {
            ToolTipText = "ClipManager",
            IconSource = new BitmapImage(new Uri("pack://application:,,,/Assets/clipmanager.ico")),
            ContextMenu = menu,
            NoLeftClickDelay = true
        };
        _icon.TrayMouseDoubleClick += (_, _) => _shell.ShowMainWindow();
        _icon.ForceCreate(false);

        _captureState.Changed += OnStateChanged;
        _catalog.Changed += OnStateChanged;
        _settings.Changed += OnStateChanged;
        _shell.NotificationRequested += OnNotification;
        _history.Changed += OnHistoryChanged;
        // Refresh runs directly here to give the menu its first labels; the recent query is
        // started without being awaited.
        Refresh();

        RefreshRecentAsync();
    }

    private void OnHistoryChanged(object? sender, HistoryChangedEventArgs e)
    {
        if (_recentPending) return;
        _recentPending = true;
        Application.Current?.Dispatcher.BeginInvoke(async () =>
        {
            // The flag is cleared before the query so that changes arriving while it runs queue
            // another refresh.
            _recentPending = false;
            await RefreshRecentAsync();
        });
    }

    private async Task RefreshRecentAsync()
    {
        if (_recentMenu is null) return;
        // For example, if two refreshes overlap, the first gets 1 and the second 2; when the first
        // finishes, 1 differs from 2 and its result is dropped.
        var version = ++_recentVersion;

        IReadOnlyList<ClipboardItem> items;
        try
        {
            items = await _history.QueryAsync(new ItemQuery { Scope = ItemScope.All, Take = 5 });
        }
        catch { return; }

        if (version != _recentVersion || _recentMenu is null) return;
        BuildRecentMenu(items);
    }

    private void BuildRecentMenu(IReadOnlyList<ClipboardItem> items)
    {
        // An empty history shows a single disabled "(vazio)" entry.
        _recentMenu!.Items.Clear();
        if (items.Count == 0)
        {
            _recentMenu.Items.Add(new MenuItem { Header = "(vazio)", IsEnabled = false });
            return;
        }
        foreach (var item in items)
        {
            var mi = new MenuItem { Header = MenuLabel(item) };
            // Each item is captured per iteration, so every entry copies its own item; the copy
            // task is not awaited.
            mi.Click += (_, _) => { _actions.CopyAsync(item.Id); };
            _recentMenu.Items.Add(mi);
        }
    }

    private static string MenuLabel(ClipboardItem item)
    {
        if (item.Type == ClipboardItemType.Image)
            return $"Imagem {item.ImageWidth}×{item.ImageHeight}";

        var raw = item.Title;
        if (string.IsNullOrWhiteSpace(raw)) raw = item.PreviewText;
        // The label uses the title, or the preview text when the title is blank, removes carriage
        // returns and keeps the first non-blank line, trimmed; with no such line it is "(vazio)".
        var firstLine = (string.IsNullOrWhiteSpace(raw) ? "" : raw.Replace("\r", ""))
            .Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "(vazio)";
        // A 60-character line becomes its first 44 characters plus an ellipsis.
        if (firstLine.Length > 44) firstLine = firstLine[..44] + "…";
        // Underscore duplo evita que o WPF trate `_` no texto como tecla de acesso.
        return firstLine.Replace("_", "__");
    }

    /// <summary>Balão de notificação da bandeja.</summary>
    private void OnNotification(string message)
    {
        Application.Current?.Dispatcher.BeginInvoke(() =>
            _icon?.ShowNotification("ClipManager", message));
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        Application.Current?.Dispatcher.BeginInvoke(Refresh);
    }

    private void Refresh()
    {
        if (_pauseItem is not null)
            _pauseItem.Header = _captureState.IsPaused ? "Retomar captura" : "Pausar captura";

        if (_quickItem is not null)
        {
            var accel = HotkeyGesture.ParseOrDefault(_settings.Current.QuickPopupHotkey).DisplayText;
            _quickItem.Header = "Histórico rápido  (" + accel + ")";
        }

        if (_targetMenu is not null)
        {
            // No target category is treated as id 0, so the id 0 choice is marked current, and
            // choosing id 0 sets the target back to null.
            var current = _captureState.TargetCategoryId ?? 0;
            _targetMenu.Items.Clear();
            foreach (var choice in _catalog.TargetChoices)
            {
                var id = choice.Id;
                // Current choice gets a dot; the others get spaces so the names stay roughly
                // aligned.
                var mi = new MenuItem { Header = (id == current ? "●  " : "     ") + choice.Name };
                mi.Click += (_, _) =>
                    _captureState.TargetCategoryId = id == 0 ? null : id;
                _targetMenu.Items.Add(mi);
            }
        }

        if (_icon is not null)
        {
            var targetName = _catalog.NameOf(_captureState.TargetCategoryId);
            // Paused state takes priority; otherwise the tooltip names the target only when NameOf
            // returns a name.
            _icon.ToolTipText = _captureState.IsPaused
                ? "ClipManager — captura pausada"
                : (targetName is null ? "ClipManager" : $"ClipManager — capturando para {targetName}");
        }
    }

    public void Dispose()
    {
        _captureState.Changed -= OnStateChanged;
        _catalog.Changed -= OnStateChanged;
        _settings.Changed -= OnStateChanged;
        _shell.NotificationRequested -= OnNotification;
        _history.Changed -= OnHistoryChanged;
        _icon?.Dispose();
        // Cleared so that notification callbacks still queued on the dispatcher skip the disposed
        // icon.
        _icon = null;
    }
}
