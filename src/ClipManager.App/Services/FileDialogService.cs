using Microsoft.Win32;

namespace ClipManager.App.Services;

public sealed class FileDialogService : IFileDialogService
{
    public string? PickSavePath(string title, string suggestedName, string filter, string? defaultExtension)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = suggestedName,
            Filter = filter,
            DefaultExt = defaultExtension ?? "",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Filter entries come in "label|pattern" pairs; FilterIndex is one-based.
        var parts = filter.Split('|');
        // Odd indices hold the patterns. Example: "Texto|*.txt|Imagem|*.png;*.jpg" with ".jpg"
        // matches at i = 3, giving FilterIndex 3 / 2 + 1 = 2.
        for (var i = 1; i < parts.Length; i += 2)
        {
            if (parts[i].Split(';').Contains("*" + defaultExtension, StringComparer.OrdinalIgnoreCase))
            {
                dialog.FilterIndex = i / 2 + 1;
                break;
            }
        }
        var shown = DialogOwner.Current is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        // ShowDialog returns bool?, and anything but true counts as cancelled.
        return shown == true ? dialog.FileName : null;
    }
}
