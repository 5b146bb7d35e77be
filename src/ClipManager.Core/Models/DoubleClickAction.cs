/*
 * What a double-click does: copy, copy then paste, or open details.
 */
namespace ClipManager.Core.Models;

public enum DoubleClickAction
{
    CopyToClipboard,
    CopyAndPaste,
    OpenDetails,
}
