namespace ClipManager.Core.Abstractions;

/// <summary>
/// Start begins listening; a change signal does not mean the content differs, so the handler must
/// compare.
/// </summary>
public interface IClipboardMonitor : IDisposable
{
    /// <summary>
    /// Сигнал *был*, а не «содержимое отличилось».
    /// </summary>
    event EventHandler? ClipboardChanged;

    void Start();
}
