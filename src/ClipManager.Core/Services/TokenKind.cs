namespace ClipManager.Core.Services;

/// <summary>Syntax token kind, mapped to a theme color at the WPF layer.</summary>
public enum TokenKind
{
    /// <summary>
    /// Plain text takes the default foreground color.
    /// </summary>
    Plain,
    Keyword,
    String,
    Comment,
    Number,
    Type,
    Function,
    Tag,
    Attribute,
    Variable,
}
