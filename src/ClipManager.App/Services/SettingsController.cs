using ClipManager.App.ViewModels;
using ClipManager.App.Views;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Services;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.Services;

/// <summary>
/// Abre a janela de Configurações (uma só; se já está aberta, é trazida à frente).
/// </summary>
public sealed class SettingsController : IDisposable
{
    private readonly AppShell _shell;
    private readonly SettingsViewModel _viewModel;
    private readonly ILogger<SettingsController> _logger;
    private System.Windows.Window? _window;

    public SettingsController(AppShell shell, SettingsViewModel viewModel, ILogger<SettingsController> logger)
    {
        _shell = shell;
        _viewModel = viewModel;
        _logger = logger;
    }

    public void Initialize() => _shell.SettingsRequested += Show;

    public void Show()
    {
        try
        {
            if (_window is not null)
            {
                if (_window.WindowState == System.Windows.WindowState.Minimized)
                {
                    _window.WindowState = System.Windows.WindowState.Normal;
                }

                _window.Activate();
                return;
            }

            // Settings are reloaded only when a new window is created; reactivating an open one
            // keeps unsaved edits.
            _viewModel.Load();

            var view = new SettingsView { DataContext = _viewModel };

            var window = new System.Windows.Window
            {
                Title = "Configurações — ClipManager",
                Width = 960,
                Height = 680,
                MinWidth = 780,
                MinHeight = 520,
                Content = view,
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/clipmanager.ico")),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            };
            // A resource reference keeps the background following theme changes instead of copying
            // the brush once.
            window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AppBackgroundBrush");

            // Centraliza sobre a janela principal se ela estiver visível; senão na área de trabalho.
            var main = _shell.MainWindow;
            if (main is not null && main.IsVisible)
            {
                window.Owner = main;
                // CenterOwner replaces CenterScreen only when there is a visible owner to centre
                // on.
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }

            // The number boxes save on LostFocus, which closing does not raise: the focused box's
            // pending value is pushed here so a number typed just before closing is kept.
            window.Closing += (_, _) =>
                (System.Windows.Input.FocusManager.GetFocusedElement(window) as System.Windows.Controls.TextBox)
                    ?.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();

            window.Closed += (_, _) =>
            {
                // A hotkey capture still in progress is cancelled on close so it does not outlive
                // the window.
                _viewModel.CancelRecording();
                _window = null;
            };

            _window = window;
            window.Show();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao abrir as Configurações");
            // Clearing the field after a failure lets the next Show try to create the window
            // again.
            _window = null;
        }
    }

    public void Dispose()
    {
        _shell.SettingsRequested -= Show;
        _window?.Close();
    }
}
