/*
 * The result of a paste attempt; values other than Pasted name why pasting failed.
 */
namespace ClipManager.Core.Abstractions;

public enum PasteOutcome
{
    Pasted,
    CopiedNoTarget,
    CopiedTargetElevated,
    CopiedFocusFailed,
    CopiedSendFailed,
}
