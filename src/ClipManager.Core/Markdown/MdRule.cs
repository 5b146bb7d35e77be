/*
 * Markdown rule block with no data, so as records all its instances compare equal.
 */
namespace ClipManager.Core.Markdown;

public sealed record MdRule : MdBlock;
