/*
 * Guesses a language id for a text. Blank text is plain text, and text that opens with { or [ and
 * parses as JSON is json. Otherwise the first matching rule in Rules names the language, and with
 * no match the text is plain. The regex rules see only the first MaxSample characters.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ClipManager.Core.Display;

/// <summary>
/// Adivinha a linguagem de um texto pelos sinais mais característicos de cada uma; sem sinal
/// claro, é "text".
/// </summary>
public static class LanguageDetector
{
    /// <summary>Só o começo do texto é examinado, para textos grandes não custarem caro.</summary>
    private const int MaxSample = 20_000;

    /// <summary>
    /// Multiline makes ^ match at every line start, so a signal on any line counts, not only one on
    /// the first line.
    /// </summary>
    private const RegexOptions Options = RegexOptions.Multiline | RegexOptions.CultureInvariant;

    /// <summary>Testadas em ordem; a primeira que casa vence.</summary>
    private static readonly (string Id, Regex Pattern)[] Rules =
    [
        ("php", new Regex(@"<\?php\b", Options)),
        ("html", new Regex(@"^\s*(<!DOCTYPE\s+html|<html\b|<(div|span|p|a|ul|li|table|body|head|section|form|input|img|script)\b[^>]*>)", Options | RegexOptions.IgnoreCase)),
        ("sql", new Regex(@"^\s*(SELECT\b[\s\S]+\bFROM|INSERT\s+INTO|UPDATE\b[\s\S]+\bSET|DELETE\s+FROM|CREATE\s+(TABLE|INDEX|VIEW)|ALTER\s+TABLE|DROP\s+TABLE)\b", Options | RegexOptions.IgnoreCase)),
        ("pascal", new Regex(@"^\s*(program|unit|procedure|function)\s+\w+[^\n]*;\s*$[\s\S]*\bbegin\b|\bbegin\b[\s\S]*\bend\s*[.;]", Options | RegexOptions.IgnoreCase)),
        ("python", new Regex(@"^\s*(def\s+\w+\s*\([^)]*\)\s*(->\s*[\w\[\], .]+)?:|class\s+\w+(\([^)]*\))?:|from\s+[\w.]+\s+import\s|import\s+\w+\s*$|if\s+__name__\s*==)", Options)),
        ("csharp", new Regex(@"^\s*(using\s+System|namespace\s+[\w.]+|(public|private|internal|protected)\s+(static\s+|sealed\s+|partial\s+|async\s+)*(class|record|interface|void|string|int|bool|Task)\b)|\{\s*get;\s*(set;|init;)?\s*\}|Console\.Write", Options)),
        ("typescript", new Regex(@"^\s*(export\s+)?(interface|type)\s+\w+\s*[={<]|:\s*(string|number|boolean|void|any)\b\s*[;,)=]", Options)),
        ("javascript", new Regex(@"^\s*(function\s+\w+\s*\(|(const|let|var)\s+\w+\s*=|import\s+.+\s+from\s+['""]|export\s+(default|function|const))|console\.log\(|=>\s*\{|document\.\w+|require\(['""]", Options)),
        ("css", new Regex(@"^\s*[.#@]?[\w\-\[\]=""':,.> #*]+\s*\{\s*[\w\-]+\s*:\s*[^;{}]+;", Options)),
    ];

    public static string Detect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return CodeLanguages.PlainText;
        }

        var sample = text.Length > MaxSample ? text[..MaxSample] : text;
        var trimmed = sample.TrimStart();
        // The JSON check parses the whole text, because a cut-off sample would not be valid JSON.
        // The first-character test avoids parsing every text.
        if ((trimmed.StartsWith('{') || trimmed.StartsWith('[')) && IsJson(text))
        {
            return "json";
        }

        // Order settles overlaps. A text with both <?php and HTML tags is php, and a line such as
        // SELECT id FROM t returns sql before any later rule is tried.
        foreach (var (id, pattern) in Rules)
        {
            if (pattern.IsMatch(sample))
            {
                return id;
            }
        }
        return CodeLanguages.PlainText;
    }

    private static bool IsJson(string text)
    {
        try
        {
            // Only a full successful parse counts. The document is disposed at once, and a
            // JsonException means the text is not JSON.
            using var doc = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
