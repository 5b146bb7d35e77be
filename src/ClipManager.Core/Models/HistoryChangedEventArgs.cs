/*
 * Carries the kind of history change and an optional affected item id.
 */
namespace ClipManager.Core.Models;

public sealed class HistoryChangedEventArgs(HistoryChangeKind kind, long? itemId = null) : EventArgs
{
    public HistoryChangeKind Kind { get; } = kind;

    public long? ItemId { get; } = itemId;
}
