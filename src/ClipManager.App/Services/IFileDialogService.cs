namespace ClipManager.App.Services;

/// <summary>Diálogo de seleção de caminho para salvar.</summary>
public interface IFileDialogService
{
    /// <summary>Caminho para salvar; null se cancelado.</summary>
    string? PickSavePath(string title, string suggestedName, string filter, string? defaultExtension);
}
