/*
 * Declares asynchronous reading of the current clipboard into a ClipboardSnapshot.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IClipboardReader
{
    Task<ClipboardSnapshot> ReadAsync(CancellationToken ct = default);
}
