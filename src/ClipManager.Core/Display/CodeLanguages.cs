namespace ClipManager.Core.Display;

/// <summary>
/// Linguagens que o visualizador de texto conhece: as de ExportNaming.ExtensionForLanguage e
/// "text" (sem realce).
/// </summary>
public static class CodeLanguages
{
    public const string PlainText = "text";

    public static IReadOnlyList<CodeLanguage> All { get; } =
    [
        new CodeLanguage(PlainText, "Texto simples"),
        new CodeLanguage("csharp", "C#"),
        new CodeLanguage("javascript", "JavaScript"),
        new CodeLanguage("typescript", "TypeScript"),
        new CodeLanguage("json", "JSON"),
        new CodeLanguage("html", "HTML"),
        new CodeLanguage("css", "CSS"),
        new CodeLanguage("php", "PHP"),
        new CodeLanguage("python", "Python"),
        new CodeLanguage("sql", "SQL"),
        new CodeLanguage("pascal", "Pascal"),
    ];

    /// <summary>Um id de <see cref="All"/> (sem diferenciar maiúsculas), ou null.</summary>
    public static string? Normalize(string? id) =>
        All.FirstOrDefault(l => string.Equals(l.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;

    public static string NameOf(string? id) =>
        All.FirstOrDefault(l => l.Id == Normalize(id))?.Name ?? All[0].Name;
}
