namespace ClipManager.Core.Models;

// Normalização das tags de uma nota: letras (acentuadas inclusive), dígitos, '-' e '_' são
// mantidos, espaço vira hífen e o resto da pontuação é descartado — regra simples e
// previsível: "Saúde!" vira "Saúde", "#Código 2024" vira "Código-2024".
public static class NoteTags
{
    public const int MaxLength = 30;
    public const int MaxPerNote = 20;

    // null = vazia após normalizar (descartada).
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var chars = new List<char>();
        // Only leading '#' characters are dropped, so "##a#b" becomes "ab" because inner '#' is
        // filtered below.
        foreach (var raw in input.Trim().TrimStart('#').Trim())
        {
            if (char.IsWhiteSpace(raw))
            {
                // Runs of whitespace collapse to one hyphen and leading whitespace adds none, e.g.
                // "a   b" gives "a-b".
                if (chars.Count > 0 && chars[chars.Count - 1] != '-') chars.Add('-');
                continue;
            }

            if (char.IsLetterOrDigit(raw) || raw == '-' || raw == '_')
                chars.Add(raw);
        }

        // Trim also removes hyphens the user typed at the ends, e.g. "-x-" becomes "x".
        var tag = new string(chars.ToArray()).Trim('-');
        if (tag.Length == 0)
            return null;
        // Cutting at 30 can leave a trailing hyphen from a space, which is trimmed so the result
        // may be shorter than 30.
        return tag.Length <= MaxLength ? tag : tag.Substring(0, MaxLength).TrimEnd('-');
    }

    // Normaliza preservando ordem, removendo duplicatas (case-insensitive) e respeitando o limite.
    public static List<string> NormalizeAll(IEnumerable<string> tags)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in tags)
        {
            var t = Normalize(raw);
            // Duplicates are compared after normalizing, so "#Saúde" and "saúde!" collapse and the
            // first spelling wins.
            if (t != null && seen.Add(t))
            {
                result.Add(t);
                // Stops reading input once 20 distinct tags are kept; later tags are ignored even
                // if valid.
                if (result.Count == MaxPerNote) break;
            }
        }
        return result;
    }

    // Texto "prato, massa, alho" → tags normalizadas.
    public static List<string> Split(string? input) =>
        NormalizeAll((input ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
}
