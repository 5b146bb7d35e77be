using ClipManager.Core.Services;

namespace ClipManager.Core.Display;

/// <summary>Trecho colorido de um texto — offsets no texto original.</summary>
public readonly record struct CodeToken(int Start, int Length, TokenKind Kind);

/// <summary>Linguagem de código reconhecida.</summary>
public sealed record CodeLanguage(string Id, string Name);
