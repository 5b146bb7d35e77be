namespace ClipManager.App.ViewModels;

/// <summary>Linha "rótulo – valor" no painel de detalhes (Gerenciar Dados).</summary>
public sealed record InfoLine(string Label, string Value);
