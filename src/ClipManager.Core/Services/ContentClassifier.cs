using System.Diagnostics.CodeAnalysis;

namespace ClipManager.Core.Services;

/// <summary>
/// Classifies copied text into URL, e-mail, file path, code or
/// plain — in that order, so the most specific match wins. The matching is
/// purely textual so it works on both platforms.
/// </summary>
public static class ContentClassifier
{
    // Longer inputs are never automatically "actions" and are too expensive to
    // parse on every keystroke-driven preview refresh.
    private const int MaxSingleLineLength = 2048;
    /// <summary>
    /// Only the first 100,000 characters are scored by the multi-line heuristic, which bounds the
    /// cost of classifying very large clips.
    /// </summary>
    private const int MaxCodeAnalysisLength = 100_000;

    /// <summary>
    /// Never returns null: empty or whitespace-only input is Plain, and anything that matches
    /// nothing specific falls through to Plain.
    /// </summary>
    public static ContentKind Classify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return ContentKind.Plain;
        }

        // The order of these checks is the precedence: a token that is both a valid URL and
        // something else is reported as Url.
        if (TryGetUrl(text, out _))
        {
            return ContentKind.Url;
        }

        if (TryGetEmail(text, out _))
        {
            return ContentKind.Email;
        }

        if (TryGetFilePath(text, out _))
        {
            return ContentKind.FilePath;
        }

        if (IsCode(text))
        {
            return ContentKind.Code;
        }

        return ContentKind.Plain;
    }

    public static bool TryGetUrl(string? text, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.Length > MaxSingleLineLength || trimmed.IndexOfAny(['\r', '\n']) >= 0 || trimmed.Any(char.IsWhiteSpace))
        {
            return false; // URLs in this feature are single-line tokens
        }

        // "www.exemplo.com" counts as an action — assume https
        // when the scheme is omitted, which is what browsers do.
        var candidate = trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? "https://" + trimmed
            : trimmed;

        // Only absolute URIs pass, so relative forms like "page.html" or "/docs" are rejected
        // here.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        // Other schemes such as file:, ftp: or javascript: are rejected, so only web addresses
        // reach the launcher.
        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A scheme alone ("http://") is not something to open.
        var host = parsed.Host;
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        // "web.app" is a real URL; "web.app" hidden inside a sentence is not.
        // Requiring a TLD is what keeps ordinary prose from matching.
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            uri = parsed;
            return true;
        }

        // Literal IP hosts have no TLD to check, so they are accepted before the dot rules below.
        if (parsed.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            uri = parsed;
            return true;
        }

        // "intranet" (no dot), ".com" or "a..b" are rejected; a dotted host like "web.app" passes.
        if (!host.Contains('.') || host.StartsWith('.') || host.EndsWith('.') || host.Contains(".."))
        {
            return false;
        }

        // Last gate: the host must also be a syntactically valid DNS name to the Uri parser.
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    public static bool TryGetEmail(string? text, [NotNullWhen(true)] out string? email)
    {
        email = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.Length > MaxSingleLineLength || trimmed.IndexOfAny(['\r', '\n']) >= 0 || trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }

        // Strip a mailto: prefix, case-insensitively, before validating.
        var address = trimmed;
        if (address.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // The text after the prefix is trimmed again, so "mailto:" alone leaves an empty
            // address that the next check rejects.
            address = address["mailto:".Length..].Trim();
        }

        if (address.Length == 0)
        {
            return false;
        }

        var atIndex = address.IndexOf('@');
        // Exactly one '@': present, not first, not last. IndexOf == LastIndexOf
        // rejects a second '@' anywhere in the token.
        if (atIndex <= 0 || atIndex != address.LastIndexOf('@') || atIndex == address.Length - 1)
        {
            return false;
        }

        var local = address[..atIndex];
        var domain = address[(atIndex + 1)..];

        // Pragmatic local-part check rather than full RFC 5321: it rejects
        // characters that could not have come from a mail client composing it.
        if (local.Length == 0 || local.IndexOfAny(['<', '>', '"', ',', ':', ';', '[', ']', '(', ')', '\\']) >= 0)
        {
            return false;
        }

        if (!domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.') || domain.Contains(".."))
        {
            return false;
        }

        // Every dot-separated label must be a valid hostname piece, and the
        // final one — the TLD — must be alphabetic. This is what stops
        // "foo@bar.123" from matching.
        var labels = domain.Split('.');
        foreach (var label in labels)
        {
            // Labels must not start or end with '-', so "a@-x.com" fails.
            if (label.Length == 0 || label.StartsWith('-') || label.EndsWith('-'))
            {
                return false;
            }

            // char.IsLetterOrDigit accepts non-ASCII letters, so internationalised domain labels
            // pass.
            if (!label.All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                return false;
            }
        }

        var tld = labels[^1];
        if (tld.Length < 1 || !tld.All(char.IsLetter))
        {
            return false;
        }

        email = address;
        return true;
    }

    public static bool TryGetFilePath(string? text, [NotNullWhen(true)] out string? path)
    {
        path = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        // Unlike URLs and e-mails, spaces are allowed, because paths such as "C:\Program Files"
        // contain them.
        if (trimmed.Length > MaxSingleLineLength || trimmed.IndexOfAny(['\r', '\n']) >= 0)
        {
            return false;
        }

        // Explorer's "Copy as path" wraps the value in quotes; accept that
        // form, since rejecting it would make the feature feel broken.
        var unquoted = trimmed;
        if (unquoted.Length >= 2 && unquoted.StartsWith('"') && unquoted.EndsWith('"'))
        {
            // Only one matching pair of outer quotes is removed; the inner text is trimmed again
            // before the empty check.
            unquoted = unquoted[1..^1].Trim();
        }

        if (unquoted.Length == 0)
        {
            return false;
        }

        if (unquoted.IndexOfAny(InvalidPathChars) >= 0)
        {
            return false;
        }

        // A ':' is only legal as the device separator in "C:" — anywhere else
        // it betrays a sentence ("Hoje: 14h") or a time ("10:30").
        var colon = unquoted.IndexOf(':');
        if (colon >= 0)
        {
            // The colon must sit at index 1 and be the only one, so "C:\a" passes and "10:30"
            // fails.
            if (colon != 1 || unquoted.IndexOf(':', 2) >= 0)
            {
                return false;
            }
        }

        // "C:" alone counts as a path; otherwise a separator must follow, so "C:foo"
        // (drive-relative) is rejected.
        var looksLikeWindowsLocalPath =
            unquoted.Length >= 2 &&
            char.IsAsciiLetter(unquoted[0]) &&
            unquoted[1] == ':' &&
            (unquoted.Length == 2 || unquoted[2] == '\\' || unquoted[2] == '/');

        // UNC share root: \\server\share (at least one more separator follows).
        var looksLikeUnc = false;
        if (unquoted.Length >= 5 && (unquoted.StartsWith(@"\\") || unquoted.StartsWith("//")))
        {
            var rest = unquoted[2..];
            if (!rest.StartsWith('\\') && !rest.StartsWith('/'))
            {
                var separator = rest.IndexOfAny(['\\', '/']);
                // Both the server and the share part must be non-empty: "\\srv\share" passes,
                // while "\\srv\" or "\\\x" fail.
                if (separator > 0 && separator < rest.Length - 1)
                {
                    looksLikeUnc = true;
                }
            }
        }

        if (!looksLikeWindowsLocalPath && !looksLikeUnc)
        {
            return false;
        }

        path = unquoted;
        return true;
    }

    private static readonly string[] CodeStartKeywords =
    [
        "using ", "import ", "from ", "public ", "private ", "class ", "def ", "function ",
        "const ", "let ", "var ", "return ", "if (", "for (", "while (",
        "SELECT ", "INSERT ", "UPDATE ", "DELETE ", "CREATE ", "#include",
    ];

    private static readonly char[] InvalidPathChars = ['<', '>', '|', '?', '*', '"'];

    static bool IsCode(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        var sample = trimmed.Length > MaxCodeAnalysisLength
            ? trimmed[..MaxCodeAnalysisLength]
            : trimmed;
        // Only '\n' is split on; '\r' from Windows line endings stays at line ends and is removed
        // by TrimEnd below.
        var lines = sample.Split('\n');

        // SQL in practice is typed or copied as one line, so the
        // multi-line heuristic below never sees it.
        if (lines.Length <= 1)
        {
            // The full trimmed text is passed rather than the truncated sample; single-line text
            // has only the SQL test and no scoring.
            return IsSingleLineSql(trimmed);
        }

        var score = 0;
        if (sample.IndexOfAny(['{', '}']) >= 0)
        {
            score++;
        }

        if (lines.Any(l => l.TrimEnd().EndsWith(';')))
        {
            score++;
        }

        if (sample.Contains("=>"))
        {
            score++;
        }

        if (sample.Contains("==") || sample.Contains("!=") || sample.Contains("&&") || sample.Contains("||"))
        {
            score++;
        }

        if (lines.Any(StartsWithCodeKeyword))
        {
            score++;
        }

        // Indented structure: more than two indented lines suggests a block.
        if (lines.Count(l => !string.IsNullOrWhiteSpace(l) && (l.StartsWith("    ") || l.StartsWith('\t'))) > 2)
        {
            score++;
        }

        // At least two independent signals are required; for example, braces plus a line ending in
        // ';' scores 2.
        return score >= 2;
    }

    // Only start keywords count — a keyword in the middle of a sentence
    // ("Por favor, return to this page later.") must not turn prose into code.
    private static bool StartsWithCodeKeyword(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
        {
            return false;
        }

        foreach (var keyword in CodeStartKeywords)
        {
            // Every keyword is first tried case-sensitively, so "import x" matches but "Import x"
            // does not.
            if (trimmed.StartsWith(keyword, StringComparison.Ordinal))
            {
                return true;
            }

            if (keyword.EndsWith(' ') && trimmed.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
            {
                // SQL keywords are conventionally written upper-case; only
                // match those case-insensitively so prose like "create a
                // report" is not read as code.
                if (keyword.StartsWith("SELECT", StringComparison.Ordinal)
                    || keyword.StartsWith("INSERT", StringComparison.Ordinal)
                    || keyword.StartsWith("UPDATE", StringComparison.Ordinal)
                    || keyword.StartsWith("DELETE", StringComparison.Ordinal)
                    || keyword.StartsWith("CREATE", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsSingleLineSql(string line)
    {
        var trimmed = line.Trim();
        var startsWithDml =
            trimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("INSERT ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("UPDATE ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("DELETE ", StringComparison.OrdinalIgnoreCase);

        // A DML verb alone is not enough; "Select the file" fails because there is no FROM, INTO
        // or SET.
        return startsWithDml && (
            trimmed.Contains(" FROM ", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains(" INTO ", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains(" SET ", StringComparison.OrdinalIgnoreCase));
    }
}
