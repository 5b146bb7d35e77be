/*
 * Declares three ways to put content on the clipboard: by stored item id, from raw PNG bytes, or
 * as plain text.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IClipboardService
{
    Task CopyToClipboardAsync(long itemId, CancellationToken ct = default);
    Task CopyImageAsync(byte[] png, CancellationToken ct = default);
    Task CopyTextAsync(string text, CancellationToken ct = default);
}
