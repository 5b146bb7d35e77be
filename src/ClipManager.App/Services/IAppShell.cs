using System.Windows;

namespace ClipManager.App.Services;

/// <summary>
/// Ciclo de vida da janela principal e pedidos de navegação vindos da bandeja.
/// </summary>
public interface IAppShell
{
    /// <summary>True quando o shell principal está em estado de encerramento real.</summary>
    bool IsExiting { get; }

    /// <summary>
    /// The tray calls this on double click, from the Open item and after RequestNotes. It can run
    /// while the window is already open.
    /// </summary>
    void ShowMainWindow();

    void HideMainWindow();

    /// <summary>Encerramento real do aplicativo.</summary>
    void Exit();

    /// <summary>Pede ao shell para mostrar o popup rápido.</summary>
    void RequestQuickPopup();

    /// <summary>Pede ao shell para mostrar a janela de configurações.</summary>
    void RequestSettings();

    /// <summary>Pede ao shell para alternar pra aba Anotações.</summary>
    void RequestNotes();

    /// <summary>Pedido para a janela principal ir pra aba Anotações.</summary>
    event Action? NotesRequested;

    /// <summary>Balão de bandeja passageiro.</summary>
    void Notify(string message);
}
