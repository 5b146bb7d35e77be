/*
 * Markdown list block whose items hold nested blocks and a nullable Checked state.
 */
namespace ClipManager.Core.Markdown;

public sealed record MdList(
    bool Ordered,
    int Start,
    IReadOnlyList<MdListItem> Items) : MdBlock;

public sealed record MdListItem(
    IReadOnlyList<MdBlock> Blocks,
    bool? Checked);
