/*
 * Names the window to paste into; PasteResult reports success or why the paste failed.
 */
namespace ClipManager.Core.Abstractions;

public interface IPasteService
{
    Task<PasteResult> PasteIntoWindowAsync(WindowHandle target, CancellationToken ct = default);
}

public enum PasteResult
{
    Pasted,
    TargetNotFound,
    FocusFailed,
    TargetElevated,
    SendFailed,
}
