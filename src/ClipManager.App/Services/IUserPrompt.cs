namespace ClipManager.App.Services;

/// <summary>
/// Diálogos simples (confirmar / pedir texto / informar) para comandos de UI.
/// </summary>
public interface IUserPrompt
{
    /// <summary>
    /// Like Inform, the title defaults to the app name when omitted.
    /// </summary>
    bool Confirm(string message, string title = "ClipManager");

    /// <summary>Texto livre com valor inicial. Null se cancelado.</summary>
    string? Ask(string title, string message, string initial = "");

    void Inform(string message, string title = "ClipManager");
}
