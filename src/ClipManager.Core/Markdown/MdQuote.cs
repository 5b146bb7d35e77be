/*
 * Quote block whose content is itself a list of nested blocks.
 */
namespace ClipManager.Core.Markdown;

public sealed record MdQuote(
    IReadOnlyList<MdBlock> Blocks) : MdBlock;
