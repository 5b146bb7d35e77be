using System.Windows;

namespace ClipManager.App.Services;

/// <summary>
/// Dono da janela principal: mostrar, esconder, encerrar e repassar os pedidos da bandeja e dos
/// atalhos para quem os atende (Quick Popup, Configurações, aba Anotações, balões).
/// </summary>
public sealed class AppShell : IAppShell
{
    /// <summary>Definida em App.OnStartup, depois de criada a janela.</summary>
    public Window? MainWindow { get; set; }

    public bool IsExiting { get; private set; }

    public event Action? QuickPopupRequested;
    public event Action? SettingsRequested;
    public event Action? NotesRequested;
    public event Action<string>? NotificationRequested;

    public void ShowMainWindow()
    {
        var window = MainWindow;
        if (window is null)
        {
            return;
        }
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }

    public void HideMainWindow() => MainWindow?.Hide();

    public void Exit()
    {
        IsExiting = true;
        Application.Current?.Shutdown();
    }

    public void RequestQuickPopup() => QuickPopupRequested?.Invoke();

    public void RequestSettings() => SettingsRequested?.Invoke();

    public void RequestNotes() => NotesRequested?.Invoke();

    public void Notify(string message) => NotificationRequested?.Invoke(message);
}
