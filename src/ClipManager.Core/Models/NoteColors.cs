using System.Text.RegularExpressions;

namespace ClipManager.Core.Models;

// Cores escolhíveis para pastas e faixas de notas: cor nomeada, hex fixo, validação na borda,
// com paleta fixa em 10 itens para escolha do usuário.
public sealed record NoteColor(string Name, string Hex);

public static class NoteColors
{
    /// <summary>
    /// Normalize falls back to this first entry, so reordering Palette changes the fallback colour.
    /// </summary>
    public static NoteColor Default => Palette[0];

    public static IReadOnlyList<NoteColor> Palette { get; } =
    [
        new NoteColor("Azul",      "#3E63DD"),
        new NoteColor("Turquesa",  "#12A594"),
        new NoteColor("Verde",     "#30A46C"),
        new NoteColor("Amarelo",   "#E5A800"),
        new NoteColor("Laranja",   "#F76B15"),
        new NoteColor("Vermelho",  "#E5484D"),
        new NoteColor("Rosa",      "#D6409F"),
        new NoteColor("Roxo",      "#8E4EC6"),
        new NoteColor("Marrom",    "#A18072"),
        new NoteColor("Cinza",     "#8B8D98"),
    ];

    /// <summary>
    /// Exactly six hex digits: shorthand "#FFF" and alpha forms like "#FF3E63DD" are rejected.
    /// </summary>
    private static readonly Regex HexPattern = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

    public static bool IsValid(string? hex) => hex != null && HexPattern.IsMatch(hex);

    // Invariante do banco: cor sempre #RRGGBB maiúsculo.
    public static string Normalize(string? hex) => IsValid(hex) ? hex!.ToUpperInvariant() : Default.Hex;
}
