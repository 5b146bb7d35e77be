namespace ClipManager.App.Services;

/// <summary>Shell de bandeja (H.NotifyIcon + menu contextual). Implementação real em <see cref="TrayService"/>.</summary>
public interface ITrayService : IDisposable
{
    /// <summary>Mostra o ícone e o menu da bandeja.</summary>
    void Show();
}
