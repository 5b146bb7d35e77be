namespace ClipManager.Core.Markdown;

/// <summary>Блочный документ.</summary>
public sealed record MdDocument(IReadOnlyList<MdBlock> Blocks);
