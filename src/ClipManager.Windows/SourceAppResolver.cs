using System.Diagnostics;
using System.IO;
using ClipManager.Core.Models;

namespace ClipManager.Windows;

/// <summary>Descobre de qual aplicativo veio o conteúdo copiado.</summary>
public interface ISourceAppResolver
{
    /// <summary>Chamado na thread do clipboard, sincronamente; nunca lança.</summary>
    SourceInfo Resolve();
}

/// <summary>
/// Usa a janela dona do clipboard ou, sem dona, a janela em primeiro plano: descrição do
/// aplicativo (ou nome do processo), processo, caminho e título da janela.
/// </summary>
public sealed class SourceAppResolver : ISourceAppResolver
{
    private static readonly SourceInfo Unknown = new("", "", "", "");

    public SourceInfo Resolve()
    {
        try
        {
            nint hwnd = NativeMethods.GetClipboardOwner();
            if (hwnd == 0)
            {
                hwnd = NativeMethods.GetForegroundWindow();
            }
            if (hwnd == 0)
            {
                return Unknown;
            }

            string title = WindowText.Of(hwnd);
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            using Process process = Process.GetProcessById((int)pid);
            string path = "";
            string application = process.ProcessName;
            try
            {
                // Elevated or protected processes refuse this; the process name still identifies them.
                path = process.MainModule?.FileName ?? "";
                string? description = path.Length > 0 ? FileVersionInfo.GetVersionInfo(path).FileDescription : null;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    application = description;
                }
            }
            catch (Exception)
            {
            }

            string name = path.Length > 0 ? Path.GetFileName(path) : process.ProcessName;
            return new SourceInfo(application, name, path, title);
        }
        catch (Exception)
        {
            return Unknown;
        }
    }
}

internal static class WindowText
{
    public static unsafe string Of(nint hwnd)
    {
        int length = NativeMethods.GetWindowTextLength(hwnd);
        if (length <= 0)
        {
            return "";
        }
        char[] buffer = new char[length + 1];
        fixed (char* text = buffer)
        {
            int copied = NativeMethods.GetWindowText(hwnd, text, buffer.Length);
            return new string(buffer, 0, Math.Max(0, copied));
        }
    }
}
