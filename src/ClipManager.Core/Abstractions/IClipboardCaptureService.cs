/*
 * Declares the handling of one clipboard snapshot, which reports a CaptureOutcome.
 */
using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

public interface IClipboardCaptureService
{
    Task<CaptureOutcome> HandleAsync(ClipboardSnapshot snapshot, CancellationToken ct = default);
}
