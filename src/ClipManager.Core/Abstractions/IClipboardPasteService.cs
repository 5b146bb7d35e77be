using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

/// <summary>
/// target null means there is no known window to paste into.
/// </summary>
public interface IClipboardPasteService
{
    /// <summary>
    /// Копирует запись и вставляет её в целевое окно; «Копировать» вызывает только
    /// <see cref="IClipboardService.CopyToClipboardAsync"/> и ничего не шлёт.
    /// </summary>
    Task<PasteOutcome> CopyAndPasteAsync(
        long itemId,
        WindowHandle? target,
        CancellationToken ct = default);
}
