namespace ClipManager.Core.Markdown;

/// <summary>Bloco de um documento Markdown.</summary>
public abstract record MdBlock;
