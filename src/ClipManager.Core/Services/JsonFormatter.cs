/*
 * Pretty-prints text that looks like JSON, even when it does not parse. Format runs a strict parse
 * only to report where the first error is, then returns Reindent's output in either case. Reindent
 * makes one pass over the characters and tracks only the nesting depth. It copies string literals
 * verbatim, breaks lines after openers and commas and before closers, and drops other whitespace
 * except a single space between two word characters.
 */
using System.Text;
using System.Text.Json;

namespace ClipManager.Core.Services;

/// <summary>
/// Formatação tolerante de JSON — não exige JSON válido.
/// Reindenta com 2 espaços, sem mexer no conteúdo das strings.
/// </summary>
public static class JsonFormatter
{
    private const string Indent = "  ";

    /// <summary>Reindenta e, num parse extra com system.text.json, valida a estrutura.</summary>
    public static JsonFormatResult Format(string text)
    {
        string? error = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 512 });
        }
        catch (JsonException ex)
        {
            // The exception's line and byte position are zero-based, so one is added to each. If
            // either is missing, a generic message is used instead.
            error = ex.LineNumber is { } line && ex.BytePositionInLine is { } col
                ? $"linha {line + 1}, posição {col + 1}"
                : "estrutura inválida";
        }

        // Reindent runs even when parsing failed. The result is valid exactly when no error text
        // was set.
        return new JsonFormatResult(Reindent(text), error is null, error);
    }

    /// <summary>Reindentação tolerante: varre o texto mantendo só a profundidade atual.</summary>
    public static string Reindent(string text)
    {
        // The capacity is sized for about 25% growth from the added newlines and indentation.
        StringBuilder sb = new(text.Length + text.Length / 4);
        int depth = 0;

        // NewLine first strips trailing spaces and newlines. This way a break right after another
        // break, as in ",}", collapses into one line, and no line ends in spaces.
        void NewLine()
        {
            TrimEnd(sb);
            sb.Append('\n');
            for (int i = 0; i < depth; i++)
            {
                sb.Append(Indent);
            }
        }

        int length = text.Length;
        for (int i = 0; i < length; i++)
        {
            char c = text[i];

            if (c == '"')
            {
                // String inteira copiada de uma vez — nada muda dentro dela.
                int end = i + 1;
                while (end < length)
                {
                    if (text[end] == '\\')
                    {
                        // Skips the backslash and the escaped character, so \" does not end the
                        // string. A trailing backslash can push end past length, which the clamp
                        // below handles.
                        end += 2;
                        continue;
                    }
                    if (text[end] == '"')
                    {
                        break;
                    }
                    end++;
                }
                // Handles a string with no closing quote. For example, with text "ab length 3, end
                // stops at 3, stop becomes 2, and all three characters are copied.
                int stop = Math.Min(end, length - 1);
                sb.Append(text, i, stop - i + 1);
                i = stop;
                continue;
            }

            switch (c)
            {
                case '[':
                case '{':
                {
                    // Vazio fica compacto ("{}"), sem quebra.
                    int next = i + 1;
                    while (next < length && char.IsWhiteSpace(text[next]))
                    {
                        next++;
                    }
                    char closer = c == '{' ? '}' : ']';
                    // An opener followed only by whitespace and its own closer, such as "{ }", is
                    // written as "{}". The depth is not changed.
                    if (next < length && text[next] == closer)
                    {
                        sb.Append(c).Append(closer);
                        i = next;
                        continue;
                    }
                    sb.Append(c);
                    depth++;
                    NewLine();
                    continue;
                }
                case ']':
                case '}':
                    // Depth never drops below zero, so extra closers do not disturb the
                    // indentation that follows.
                    depth = Math.Max(0, depth - 1);
                    NewLine();
                    sb.Append(c);
                    continue;
                case ',':
                    sb.Append(',');
                    NewLine();
                    continue;
                case ':':
                    // Whatever whitespace surrounded the colon in the source is dropped by the
                    // branch below. The result is always exactly ": ".
                    sb.Append(": ");
                    continue;
            }

            if (char.IsWhiteSpace(c))
            {
                // Entre duas palavras ou números soltos fica um único espaço.
                if (sb.Length > 0 && char.IsLetterOrDigit(sb[sb.Length - 1]))
                {
                    int after = i + 1;
                    while (after < length && char.IsWhiteSpace(text[after]))
                    {
                        after++;
                    }
                    if (after < length && char.IsLetterOrDigit(text[after]))
                    {
                        sb.Append(' ');
                    }
                }
                continue;
            }
            sb.Append(c);
        }

        // Trim removes the newline NewLine may leave at the start or end, such as when the text
        // begins with a closer.
        return sb.ToString().Trim();
    }

    private static void TrimEnd(StringBuilder sb)
    {
        int end = sb.Length;
        while (end > 0 && (sb[end - 1] == ' ' || sb[end - 1] == '\n'))
        {
            end--;
        }
        sb.Length = end;
    }
}
