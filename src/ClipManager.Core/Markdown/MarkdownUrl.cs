namespace ClipManager.Core.Markdown;

/// <summary>
/// Every link or image target rendered from Markdown should pass through IsSafe before it is
/// emitted.
/// </summary>
public static class MarkdownUrl
{
    /// <summary>
    /// Только http/https/mailto — прочие URL отклоняются (allow-list схем).
    /// Схема сравнивается без учёта регистра, чтобы «HTTPS://…» тоже проходила.
    /// </summary>
    public static bool IsSafe(string? url)
        => !string.IsNullOrWhiteSpace(url)
           && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
               || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
}
