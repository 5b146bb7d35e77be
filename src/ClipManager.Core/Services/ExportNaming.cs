using ClipManager.Core.Models;

namespace ClipManager.Core.Services;

/// <summary>
/// Shared rules for "Salvar como…": dialog filters and suggested
/// file names. Kept pure so the Windows shell and the future macOS shell
/// produce identical defaults.
/// </summary>
public static class ExportNaming
{
    public const string TextFilter =
        "Texto (*.txt)|*.txt|Markdown (*.md)|*.md|JSON (*.json)|*.json|" +
        "C# (*.cs)|*.cs|JavaScript (*.js)|*.js|TypeScript (*.ts)|*.ts|" +
        "HTML (*.html)|*.html|CSS (*.css)|*.css|PHP (*.php)|*.php|" +
        "Python (*.py)|*.py|Pascal (*.pas)|*.pas|SQL (*.sql)|*.sql|" +
        "Todos os arquivos (*.*)|*.*";

    public const string ImageFilter = "Imagem PNG (*.png)|*.png|Imagem JPEG (*.jpg)|*.jpg";

    /// <summary>Default extension for a loaded editor, by detected language.</summary>
    public static string? ExtensionForLanguage(string? languageId) => languageId switch
    {
        "csharp" => ".cs",
        "javascript" => ".js",
        "typescript" => ".ts",
        "json" => ".json",
        "html" => ".html",
        "css" => ".css",
        "php" => ".php",
        "python" => ".py",
        "sql" => ".sql",
        "pascal" => ".pas",
        _ => null,
    };

    /// <summary>
    /// Filter to show in the save dialog for what a copy produced. File-list
    /// clips keep text semantics (one absolute path per line).
    /// </summary>
    public static string FilterFor(ClipboardItemType type) => type switch
    {
        ClipboardItemType.Image => ImageFilter,
        _ => TextFilter,
    };

    /// <summary>The extension preselected for an item of the given kind.</summary>
    public static string DefaultExtensionFor(ClipboardItemType type) => type == ClipboardItemType.Image ? ".png" : ".txt";

    /// <summary>
    /// Suggested file base name: "Title.ext" when the item has a title,
    /// otherwise "ClipManager_yyyyMMdd_HHmmss".
    /// </summary>
    public static string SuggestFileName(ClipboardItem item)
    {
        var title = Sanitize(item.Title);
        // A title made only of invalid characters becomes underscores rather than empty, so it
        // still wins over the timestamp.
        return title.Length > 0
            ? title
            : "ClipManager_" + item.LastCopiedAt.ToLocalTime().ToString("yyyyMMdd_HHmmss");
    }

    /// <summary>Removes characters Windows rejects in file names.</summary>
    public static string Sanitize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder(text.Length);
        var trimmed = text.Trim();
        foreach (var c in trimmed)
        {
            // Each invalid character is replaced one-for-one with '_', so length is preserved
            // before the 80-character cap.
            builder.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }

        // Trailing dots are removed because Windows drops them from file names.
        var name = builder.ToString().Trim().TrimEnd('.');
        if (name.Length > 80)
        {
            // The name is trimmed again after the cut so a space at position 80 does not end the
            // name.
            name = name[..80].TrimEnd();
        }

        // A reserved stem such as "con.txt" is prefixed with '_' and becomes "_con.txt".
        return IsReservedDeviceName(name) ? "_" + name : name;
    }

    private static bool IsReservedDeviceName(string name)
    {
        // Windows reserves these exact stems regardless of extension.
        var stem = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL")
        {
            return true;
        }

        // COM1-COM9 and LPT1-LPT9 are reserved; COM0 is excluded by the '0' check.
        return stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3]) && stem[3] != '0';
    }
}
