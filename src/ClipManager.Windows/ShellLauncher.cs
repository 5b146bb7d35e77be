using System.Diagnostics;
using System.IO;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Services;

namespace ClipManager.Windows;

/// <summary>Abre URLs no navegador padrão e mostra arquivos e pastas no Explorer.</summary>
public sealed class ShellLauncher : IShellLauncher
{
    public void OpenUrl(Uri uri) =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    /// <summary>Um arquivo é selecionado na pasta dele; uma pasta é aberta.</summary>
    public void ShowInFolder(string path)
    {
        string arguments = File.Exists(path) ? $"/select,\"{path}\""
            : Directory.Exists(path) ? $"\"{path}\""
            : throw new UserMessageException("O arquivo ou a pasta não existe mais.");
        Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true })?.Dispose();
    }
}
