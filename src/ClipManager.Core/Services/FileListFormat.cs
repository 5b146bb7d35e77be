namespace ClipManager.Core.Services;

/// <summary>
/// File-list clipboard items are stored and compared as
/// newline-delimited absolute paths. This helper centralises the encoding and
/// parsing so persistence, hashing, dedup and search agree on one format, and
/// so nothing else ever has to know whether the platform delivered a drop list
/// or a UriList.
/// </summary>
public static class FileListFormat
{
    public static string Join(IEnumerable<string> paths) => string.Join('\n', paths);

    public static IReadOnlyList<string> Split(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // CR characters are stripped first, so CRLF and LF input parse the same way; blank lines
        // and surrounding spaces are dropped.
        return text
            .Replace("\r", "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Compact, length-bounded preview for the list: the file names rather than
    /// full paths, with a count prefix for collections.
    /// </summary>
    public static string BuildPreview(IReadOnlyList<string> paths)
    {
        var names = paths.Select(p =>
        {
            // Trailing separators are removed so a folder like "C:\Docs\" shows "Docs"; a bare
            // root keeps the full path.
            var trimmed = p.TrimEnd('\\', '/');
            var name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? p : name;
        });

        var prefix = paths.Count == 1 ? "1 item: " : $"{paths.Count} itens: ";
        // Example: two paths give "2 itens: a.txt, b.txt", bounded to 400 characters.
        return ContentHasher.BuildPreview(prefix + string.Join(", ", names), 400);
    }
}
