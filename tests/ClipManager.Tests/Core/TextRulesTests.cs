/*
 * Exercises the text rules behind display and export: content classification and the single
 * context action offered per item, JSON reformatting, export file naming, note tag cleanup,
 * language detection, syntax tokens and hotkey parsing. Each test calls static helpers directly
 * with literal inputs. The expected strings therefore pin exact formats such as indentation,
 * extensions and error text.
 */
using ClipManager.Core.Display;
using ClipManager.Core.Models;
using ClipManager.Core.Services;

namespace ClipManager.Tests.Core;

public class TextRulesTests
{
    /// <summary>
    /// Each row checks that the classifier and the chosen action agree. The payload is what the
    /// action uses: a bare www host becomes an https URL with a trailing slash, and mailto: is
    /// stripped. Quotes around a path are removed, and SQL maps to a .sql extension.
    /// </summary>
    [Theory]
    [InlineData("www.exemplo.com", ContentKind.Url, ContextActionKind.OpenUrl, "https://www.exemplo.com/")]
    [InlineData("mailto:ana@exemplo.com.br", ContentKind.Email, ContextActionKind.CopyEmail, "ana@exemplo.com.br")]
    [InlineData("\"C:\\Program Files\\app.exe\"", ContentKind.FilePath, ContextActionKind.ShowInFolder, "C:\\Program Files\\app.exe")]
    [InlineData("SELECT id FROM users", ContentKind.Code, ContextActionKind.SaveAsFile, ".sql")]
    public void Text_is_classified_and_gets_its_context_action(string text, ContentKind kind, ContextActionKind action, string payload)
    {
        Assert.Equal(kind, ContentClassifier.Classify(text));
        var chosen = ContextActions.For(ClipboardItemType.Text, text);
        Assert.Equal(action, chosen!.Kind);
        Assert.Equal(payload, chosen.Payload);
    }

    /// <summary>
    /// Near misses of the rules above: a time with colons is not a path or URL, a sentence starting
    /// with Select is not SQL, and a numeric top-level domain is not an email.
    /// </summary>
    [Theory]
    [InlineData("Hoje: 10:30 na sala")]
    [InlineData("Select the file and create a report")]
    [InlineData("foo@bar.123")]
    public void Prose_gets_no_context_action(string text)
    {
        Assert.Equal(ContentKind.Plain, ContentClassifier.Classify(text));
        Assert.Null(ContextActions.For(ClipboardItemType.Text, text));
    }

    [Fact]
    public void File_list_offers_its_first_path_in_folder()
    {
        // Only the first path of a CRLF-separated file list is used, and an image with no text
        // gets no action.
        var action = ContextActions.For(ClipboardItemType.FileList, "C:\\a\\x.txt\r\nC:\\b\\y.txt");
        Assert.Equal(new ContextAction(ContextActionKind.ShowInFolder, "Mostrar na pasta", "C:\\a\\x.txt"), action);
        Assert.Null(ContextActions.For(ClipboardItemType.Image, null));
    }

    [Fact]
    public void Json_is_reindented_and_errors_are_reported()
    {
        var valid = JsonFormatter.Format("{\"a\":[1,2],\"b\":{}}");
        Assert.True(valid.IsValid);
        // The expected text uses \n line breaks and two-space indentation, and an empty object
        // stays {}.
        Assert.Equal("{\n  \"a\": [\n    1,\n    2\n  ],\n  \"b\": {}\n}", valid.Text);

        var broken = JsonFormatter.Format("{\"a\": 1,");
        Assert.False(broken.IsValid);
        // An invalid document reports an error starting with its line and still returns its text
        // reindented up to the point of failure.
        Assert.StartsWith("linha 1", broken.Error);
        Assert.Equal("{\n  \"a\": 1,", broken.Text);
    }

    [Fact]
    public void Export_names_are_sanitized_and_default_by_type()
    {
        // con gets a leading underscore even with an extension. A slash becomes an underscore, and
        // outer spaces and a trailing dot are trimmed.
        Assert.Equal("_con.txt", ExportNaming.Sanitize("con.txt"));
        Assert.Equal("a_b", ExportNaming.Sanitize(" a/b. "));
        var untitled = new ClipboardItem { LastCopiedAt = new DateTimeOffset(2024, 3, 5, 14, 30, 0, TimeSpan.Zero) };
        // Only the year, month and first day digit are asserted; an item with a Title gets that
        // title as its name.
        Assert.StartsWith("ClipManager_2024030", ExportNaming.SuggestFileName(untitled));
        Assert.Equal("Nota", ExportNaming.SuggestFileName(new ClipboardItem { Title = "Nota" }));
        Assert.Equal(".png", ExportNaming.DefaultExtensionFor(ClipboardItemType.Image));
        Assert.Equal(ExportNaming.TextFilter, ExportNaming.FilterFor(ClipboardItemType.FileList));
        Assert.Equal(".pas", ExportNaming.ExtensionForLanguage("pascal"));
    }

    [Fact]
    public void Note_tags_are_normalized_deduplicated_and_capped()
    {
        // Commas and semicolons both separate tags, while # and punctuation are dropped and inner
        // spaces become hyphens. Empty entries vanish, and the first spelling of a
        // case-insensitive duplicate is kept.
        Assert.Equal(["Saúde", "Código-2024"], NoteTags.Split("#Saúde!, saúde; #Código 2024, ,"));
        Assert.Null(NoteTags.Normalize(" #!! "));
        // Thirty distinct tags are cut to MaxPerNote, and a 40-character tag is cut to MaxLength.
        Assert.Equal(NoteTags.MaxPerNote, NoteTags.NormalizeAll(Enumerable.Range(0, 30).Select(i => $"t{i}")).Count);
        Assert.Equal(NoteTags.MaxLength, NoteTags.Normalize(new string('a', 40))!.Length);
    }

    [Theory]
    [InlineData("{\"a\": 1}", "json")]
    [InlineData("using System;\nclass A { }", "csharp")]
    [InlineData("def soma(a, b):\n    return a + b", "python")]
    [InlineData("SELECT * FROM t WHERE x = 1", "sql")]
    [InlineData("<?php echo $x; ?>", "php")]
    [InlineData("<div class=\"a\">oi</div>", "html")]
    [InlineData("interface Pessoa { nome: string; }", "typescript")]
    [InlineData("const x = () => { console.log(1); };", "javascript")]
    [InlineData(".card { color: #fff; }", "css")]
    [InlineData("program Ola;\nbegin\n  WriteLn('oi');\nend.", "pascal")]
    [InlineData("Lista de compras: pão, leite", "text")]
    public void Language_is_detected(string text, string language)
    {
        // Every detected name, the text fallback included, must also come back unchanged from
        // CodeLanguages.Normalize.
        Assert.Equal(language, LanguageDetector.Detect(text));
        Assert.Equal(language, CodeLanguages.Normalize(language));
    }

    [Fact]
    public void Highlighting_gives_ordered_non_overlapping_tokens_of_each_kind()
    {
        const string code = "// soma\nint x = Soma(\"a\", 42);";
        var tokens = SyntaxHighlighter.Tokenize(code, "csharp");
        // Joins the source slices of one token kind with |, so each assertion sees every token of
        // that kind in order.
        string Text(TokenKind kind) => string.Join("|", tokens.Where(t => t.Kind == kind).Select(t => code.Substring(t.Start, t.Length)));
        Assert.Equal("// soma", Text(TokenKind.Comment));
        Assert.Equal("int", Text(TokenKind.Keyword));
        Assert.Equal("Soma", Text(TokenKind.Function));
        Assert.Equal("\"a\"", Text(TokenKind.String));
        Assert.Equal("42", Text(TokenKind.Number));
        // Consecutive tokens never overlap: each one ends at or before the next one starts.
        Assert.All(tokens.Zip(tokens.Skip(1)), pair => Assert.True(pair.First.Start + pair.First.Length <= pair.Second.Start));

        var php = SyntaxHighlighter.Tokenize("<?php $nome = 'x';", "php");
        // In PHP the variable token includes its $ sign, so $nome spans 5 characters.
        Assert.Contains(php, t => t.Kind == TokenKind.Variable && t.Length == 5);
        var html = SyntaxHighlighter.Tokenize("<a href=\"u\">", "html");
        Assert.Equal([TokenKind.Tag, TokenKind.Attribute, TokenKind.String, TokenKind.Tag], html.Select(t => t.Kind));
        // The text language yields no tokens at all.
        Assert.Empty(SyntaxHighlighter.Tokenize("int x", "text"));
    }

    [Fact]
    public void Hotkeys_parse_in_any_order_and_reject_invalid_or_reserved()
    {
        // Parsing ignores spaces, case and modifier order and stores the canonical Ctrl+Shift+V;
        // two keys, or modifiers with no key, fail.
        Assert.True(HotkeyGesture.TryParse(" shift + CTRL+v ", out var gesture));
        Assert.Equal(HotkeyGesture.Default, gesture);
        Assert.Equal("Ctrl+Shift+V", gesture.ToStorageString());
        Assert.False(HotkeyGesture.TryParse("Ctrl+A+B", out _));
        Assert.False(HotkeyGesture.TryParse("Ctrl+Shift", out _));

        // Ctrl+V parses but is reserved for copy and paste, so ParseOrDefault falls back to
        // Default for it. A letter with no modifier is invalid, and win+alt+F12 maps F12 to key
        // code 0x7B.
        Assert.True(HotkeyGesture.TryParse("Ctrl+V", out var reserved));
        Assert.False(reserved.IsValid(out var error));
        Assert.Contains("copiar/colar", error);
        Assert.False(new HotkeyGesture(HotkeyModifiers.None, 'A').IsValid(out _));
        Assert.Equal(HotkeyGesture.Default, HotkeyGesture.ParseOrDefault("Ctrl+V"));
        Assert.Equal(new HotkeyGesture(HotkeyModifiers.Alt | HotkeyModifiers.Win, 0x7B), HotkeyGesture.ParseOrDefault("win+alt+F12"));
    }
}
