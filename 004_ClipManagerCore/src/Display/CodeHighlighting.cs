namespace ClipManager.Core.Display;

/// <summary>Categoria visual de um trecho de código. Paleta fica na UI, não aqui.</summary>
public enum TokenKind
{
    Keyword,
    Type,
    String,
    Number,
    Comment,
    Punctuation,
    Function,
}

/// <summary>Trecho colorido de um texto — offsets no texto original.</summary>
public readonly record struct CodeToken(int Start, int Length, TokenKind Kind);

/// <summary>Linguagem de código reconhecida.</summary>
public sealed record CodeLanguage(string Id, string Name);
