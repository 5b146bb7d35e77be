/*
 * Names the kind of change made to the clipboard history.
 */
namespace ClipManager.Core.Models;

public enum HistoryChangeKind
{
    Added,
    Moved,
    Updated,
    Deleted,
    Restored,
    Purged,
    Reset,
}
