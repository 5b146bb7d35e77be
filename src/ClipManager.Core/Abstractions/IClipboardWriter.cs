/*
 * Declares asynchronous writing of a ClipboardPayload to the clipboard.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IClipboardWriter
{
    Task WriteAsync(ClipboardPayload payload, CancellationToken ct = default);
}
