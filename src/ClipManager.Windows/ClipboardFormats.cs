using System.Runtime.InteropServices;
using System.Windows;

namespace ClipManager.Windows;

/// <summary>
/// These strings are registered clipboard format names, so they must match exactly what other apps
/// use.
/// </summary>
internal static class ClipboardFormats
{
    /// <summary>Formato que marca escritas feitas pelo próprio app — nunca voltam ao histórico.</summary>
    public const string InternalWrite = "ClipManager.InternalWrite";

    /// <summary>Formato que apps de senha usam para pedir exclusão do monitoramento do clipboard.</summary>
    public const string ExcludeFromMonitoring = "ExcludeClipboardContentFromMonitorProcessing";

    /// <summary>
    /// Its data is a 4-byte integer, and zero means the content should not go into history.
    /// </summary>
    public const string CanIncludeInHistory = "CanIncludeInClipboardHistory";

    /// <summary>
    /// Erros temporários de contenção do clipboard (outro app segurando) — retentáveis.
    /// Outras exceções não são retentadas.
    /// </summary>
    public static bool IsTransient(Exception ex) => ex is ExternalException;
}
