namespace ClipManager.App.Services;

/// <summary>
/// Unlike IUserPrompt.Ask, the result is not declared nullable.
/// </summary>
public interface INoteFolderDialog
{
    /// <summary>Diálogo modal de pasta (nome + cor).</summary>
    NoteFolderInput Ask(string title, string initialName, string? initialColor);
}
