/*
 * Splits a text into colored spans for one of the known language ids. Each language is a
 * Highlighter built from an ordered list of (kind, pattern) rules. Tokenize runs the combined
 * regex once over the text and maps each match back to the rule whose named group took part. Text
 * between matches gets no token.
 */
using System.Text.RegularExpressions;
using ClipManager.Core.Services;

namespace ClipManager.Core.Display;

/// <summary>
/// Realce por expressões regulares: cada linguagem é uma lista de regras (tipo, padrão) unidas numa
/// só expressão, varrida da esquerda para a direita; assim os trechos nunca se sobrepõem e,
/// numa mesma posição, vence a primeira regra da lista.
/// </summary>
public static class SyntaxHighlighter
{
    /// <summary>
    /// An unterminated block comment runs to the end of the text. The combined regex has no
    /// Multiline option, so $ means end of input.
    /// </summary>
    private const string CLikeComment = @"//[^\n]*|/\*[\s\S]*?(\*/|$)";
    /// <summary>
    /// The closing quote is optional, so an unclosed string is colored up to the end of its line.
    /// An escape such as \" is consumed as a pair and does not end the string.
    /// </summary>
    private const string DoubleQuoted = @"""(\\.|[^""\\\n])*""?";
    private const string SingleQuoted = @"'(\\.|[^'\\\n])*'?";
    /// <summary>
    /// Letters after the digits are taken as a suffix, so 10f, 2.5e3m and 0xFFu are each a single
    /// number.
    /// </summary>
    private const string Number = @"\b(0x[0-9a-fA-F]+|\d+(\.\d+)?([eE][+-]?\d+)?)[a-zA-Z]*\b";
    /// <summary>
    /// The lookahead only checks for the parenthesis, so the token is the name alone. In
    /// Console.WriteLine( only WriteLine is a function; Console has no parenthesis after it.
    /// </summary>
    private const string FunctionCall = @"\b[A-Za-z_]\w*(?=\s*\()";

    /// <summary>
    /// Rule order within each list matters. In C#, "if (" gives a keyword because Keyword comes
    /// before Function, and any capitalized word left over falls to the last rule, Type.
    /// </summary>
    private static readonly Dictionary<string, Highlighter> Languages = new()
    {
        ["csharp"] = new(
            (TokenKind.Comment, CLikeComment),
            (TokenKind.String, @"@""([^""]|"""")*""|\$?" + DoubleQuoted + "|" + SingleQuoted),
            (TokenKind.Keyword, Words("abstract as async await base bool break byte case catch char class const continue decimal default delegate do double else enum event explicit false finally float for foreach get if implicit in init int interface internal is lock long namespace new null object out override params partial private protected public readonly record ref return sealed set short static string struct switch this throw true try typeof uint ulong using var virtual void while yield")),
            (TokenKind.Number, Number),
            (TokenKind.Function, FunctionCall),
            (TokenKind.Type, @"\b[A-Z]\w*\b")),
        ["javascript"] = new(
            (TokenKind.Comment, CLikeComment),
            (TokenKind.String, "`[^`]*`?|" + DoubleQuoted + "|" + SingleQuoted),
            (TokenKind.Keyword, Words("async await break case catch class const continue default delete do else export extends false finally for from function if import in instanceof let new null of return super switch this throw true try typeof undefined var void while yield")),
            (TokenKind.Number, Number),
            (TokenKind.Function, FunctionCall),
            (TokenKind.Type, @"\b[A-Z]\w*\b")),
        ["typescript"] = new(
            (TokenKind.Comment, CLikeComment),
            (TokenKind.String, "`[^`]*`?|" + DoubleQuoted + "|" + SingleQuoted),
            (TokenKind.Keyword, Words("abstract any as async await boolean break case catch class const continue default do else enum export extends false finally for from function if implements import in interface keyof let new null number private protected public readonly return string super switch this throw true try type typeof undefined var void while")),
            (TokenKind.Number, Number),
            (TokenKind.Function, FunctionCall),
            (TokenKind.Type, @"\b[A-Z]\w*\b")),
        ["json"] = new(
            (TokenKind.Attribute, DoubleQuoted + @"(?=\s*:)"),
            (TokenKind.String, DoubleQuoted),
            (TokenKind.Keyword, Words("true false null")),
            (TokenKind.Number, @"-?\b\d+(\.\d+)?([eE][+-]?\d+)?\b")),
        ["html"] = new(
            (TokenKind.Comment, @"<!--[\s\S]*?(-->|$)"),
            (TokenKind.Tag, @"</?[A-Za-z][\w:-]*|/?>|<!DOCTYPE\b"),
            (TokenKind.Attribute, @"\b[A-Za-z_:][\w:.-]*(?=\s*=)"),
            (TokenKind.String, DoubleQuoted + "|" + SingleQuoted)),
        ["css"] = new(
            (TokenKind.Comment, @"/\*[\s\S]*?(\*/|$)"),
            (TokenKind.String, DoubleQuoted + "|" + SingleQuoted),
            (TokenKind.Keyword, @"@[\w-]+|!important\b"),
            (TokenKind.Attribute, @"[\w-]+(?=\s*:[^{};]*;)"),
            (TokenKind.Number, @"#[0-9a-fA-F]{3,8}\b|-?\b\d+(\.\d+)?(%|[a-z]+)?"),
            (TokenKind.Tag, @"[.#]?[A-Za-z_][\w-]*(?=[^{};]*\{)")),
        ["php"] = new(
            (TokenKind.Comment, CLikeComment + @"|#[^\n]*"),
            (TokenKind.Tag, @"<\?php|\?>"),
            (TokenKind.Variable, @"\$\w+"),
            (TokenKind.String, DoubleQuoted + "|" + SingleQuoted),
            (TokenKind.Keyword, Words("abstract array as break case catch class const continue default do echo else elseif extends false finally for foreach function if implements interface namespace new null private protected public return static switch this throw true try use while", RegexOptions.IgnoreCase)),
            (TokenKind.Number, Number),
            (TokenKind.Function, FunctionCall)),
        ["python"] = new(
            (TokenKind.Comment, @"#[^\n]*"),
            (TokenKind.String, @"[rbfRBF]?(""""""[\s\S]*?(""""""|$)|'''[\s\S]*?('''|$))|[rbfRBF]?(" + DoubleQuoted + "|" + SingleQuoted + ")"),
            (TokenKind.Attribute, @"@[\w.]+"),
            (TokenKind.Keyword, Words("and as assert async await break class continue def del elif else except False finally for from global if import in is lambda None nonlocal not or pass raise return self True try while with yield")),
            (TokenKind.Number, Number),
            (TokenKind.Function, FunctionCall),
            (TokenKind.Type, @"\b[A-Z]\w*\b")),
        ["sql"] = new(
            (TokenKind.Comment, @"--[^\n]*|/\*[\s\S]*?(\*/|$)"),
            (TokenKind.String, @"'([^']|'')*'?"),
            (TokenKind.Attribute, @"""[^""\n]*""?|\[[^\]\n]*\]?"),
            (TokenKind.Keyword, Words("add all alter and as asc between by case create delete desc distinct drop else end exists from group having in index inner insert into is join key left like limit not null on or order outer primary references right select set table then union unique update values view when where with", RegexOptions.IgnoreCase)),
            (TokenKind.Type, Words("bigint bit char date datetime decimal float int integer numeric real text varchar", RegexOptions.IgnoreCase)),
            (TokenKind.Number, Number),
            (TokenKind.Function, FunctionCall)),
        ["pascal"] = new(
            (TokenKind.Comment, @"//[^\n]*|\{[\s\S]*?(\}|$)|\(\*[\s\S]*?(\*\)|$)"),
            (TokenKind.String, @"'([^']|'')*'?"),
            (TokenKind.Keyword, Words("and array begin case class const constructor destructor div do downto else end except finally for function if implementation in inherited interface mod nil not of or private procedure program property public record repeat then to try type unit until uses var while with", RegexOptions.IgnoreCase)),
            (TokenKind.Type, Words("boolean byte char double integer int64 real string word", RegexOptions.IgnoreCase)),
            (TokenKind.Number, @"\$[0-9a-fA-F]+|\b\d+(\.\d+)?\b"),
            (TokenKind.Function, FunctionCall)),
    };

    /// <summary>Trechos coloridos do texto; texto simples e linguagens desconhecidas não têm nenhum.</summary>
    public static List<CodeToken> Tokenize(string text, string? languageId)
    {
        List<CodeToken> tokens = [];
        // The lookup is case-sensitive, so "CSharp" finds no highlighter. Ids must be the
        // lowercase ones CodeLanguages stores.
        if (languageId is null || !Languages.TryGetValue(languageId, out var highlighter))
        {
            return tokens;
        }

        // Matches do not overlap, and each starts after the previous one ends, so the tokens come
        // out in text order.
        foreach (Match match in highlighter.Pattern.Matches(text))
        {
            // An empty match would give a zero-length token, so it is skipped.
            if (match.Length == 0)
            {
                continue;
            }
            // Group i + 1 is rule i; the first rule that took part in the match names the kind.
            for (int i = 0; i < highlighter.Kinds.Length; i++)
            {
                if (match.Groups[$"r{i}"].Success)
                {
                    tokens.Add(new CodeToken(match.Index, match.Length, highlighter.Kinds[i]));
                    break;
                }
            }
        }
        return tokens;
    }

    private static string Words(string words, RegexOptions options = RegexOptions.None)
    {
        // The words become one alternation wrapped in \b, so a word matches only whole: "in" is
        // not found at the start of "inside".
        var alternatives = string.Join("|", words.Split(' '));
        // The inline (?i:) group turns on case-insensitivity for this rule only. SQL SELECT and
        // select are then both keywords, while the language's other rules keep their case.
        return options.HasFlag(RegexOptions.IgnoreCase) ? $@"(?i:\b({alternatives})\b)" : $@"\b({alternatives})\b";
    }

    /// <summary>
    /// Holds one language's rules. Kinds[i] is the token kind for the named group r{i} of Pattern.
    /// </summary>
    private sealed class Highlighter
    {
        public Highlighter(params (TokenKind Kind, string Pattern)[] rules)
        {
            Kinds = rules.Select(r => r.Kind).ToArray();
            // For example, rules (Comment, A) and (String, B) give (?<r0>A)|(?<r1>B).
            // ExplicitCapture stops the plain parentheses inside rule patterns from capturing, so
            // the r groups are the only captures.
            Pattern = new Regex(
                string.Join("|", rules.Select((r, i) => $"(?<r{i}>{r.Pattern})")),
                RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);
        }

        public TokenKind[] Kinds { get; }
        public Regex Pattern { get; }
    }
}
