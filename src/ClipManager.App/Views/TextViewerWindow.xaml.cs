/*
 * Shows one clipboard item's text in a window and highlights its syntax using a saved or
 * auto-detected language. It also offers JSON formatting, wrapping, font zoom, copy and export.
 * RenderAsync formats and tokenizes on the thread pool, and a version counter discards results
 * from renders that a newer language or format change has superseded. The displayed text is kept
 * in _shown, which BuildDocument and UpdateInfo read, while _text holds the original. ItemActions
 * status messages appear briefly and are cleared by a three-second timer, and the window
 * unsubscribes when it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ClipManager.App.Services;
using ClipManager.App.ViewModels;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Display;
using ClipManager.Core.Models;
using ClipManager.Core.Services;

namespace ClipManager.App.Views;

public partial class TextViewerWindow : Window
{
    /// <summary>
    /// Above this many displayed characters, highlighting is skipped and plain text is shown; for
    /// example, 70,000 characters of code render plain.
    /// </summary>
    private const int MaxHighlightChars = 60_000;

    private readonly long _id;
    private readonly string _text;
    /// <summary>
    /// The text actually displayed, either _text or its formatted JSON; token offsets refer to this
    /// string.
    /// </summary>
    private string _shown;
    private readonly bool _isFileList;
    private readonly string _detected;
    private readonly ItemActions _actions;
    private readonly IClipboardHistoryService _history;
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private double _fontSize = 13;
    /// <summary>
    /// Incremented by each render; a render whose number no longer matches stops before touching
    /// the UI.
    /// </summary>
    private int _version;
    /// <summary>
    /// True while the constructor sets the initial selection, so OnLanguageChanged neither saves
    /// nor renders then.
    /// </summary>
    private bool _initializing = true;

    public TextViewerWindow(ClipboardItem item, ItemActions actions, IClipboardHistoryService history)
    {
        _id = item.Id;
        _text = item.TextContent ?? "";
        _shown = "";
        _isFileList = item.Type == ClipboardItemType.FileList;
        _actions = actions;
        _history = history;
        // File lists are never detected as code and always display as plain text.
        _detected = _isFileList ? CodeLanguages.PlainText
            : LanguageDetector.Detect(_text);

        InitializeComponent();
        Title = (string.IsNullOrWhiteSpace(item.Title)
            ? Formatters.DateTimeText(item.LastCopiedAt) : item.Title) + " — Texto";

        var choices = new List<LanguageChoice> { new(null, "Automático") };
        choices.AddRange(CodeLanguages.All.Select(l => new LanguageChoice(l.Id, l.Name)));
        LanguageBox.ItemsSource = choices;
        var saved = CodeLanguages.Normalize(item.Language);
        // Normalize must yield null (the Automático entry) or an id present in CodeLanguages.All,
        // otherwise First throws.
        LanguageBox.SelectedItem = choices.First(c => c.Id == saved);
        if (_isFileList)
        {
            LanguageBox.IsEnabled = false;
            SaveButton.Visibility = Visibility.Collapsed;
        }
        _initializing = false;

        _statusTimer.Tick += (_, _) => { StatusText.Text = ""; _statusTimer.Stop(); };
        _actions.Notified += OnNotified;
        Closed += (_, _) => { _actions.Notified -= OnNotified; _statusTimer.Stop(); };
        PreviewMouseWheel += OnWheel;
        // Font size is applied and the first render is started once the window has loaded; the
        // render task is not awaited.
        Loaded += (_, _) => { ApplyFontSize(); _ = RenderAsync(); };
    }

    /// <summary>
    /// A null Id means Automático, which falls back to the detected language.
    /// </summary>
    private string EffectiveLanguage =>
        (LanguageBox.SelectedItem as LanguageChoice)?.Id ?? _detected;

    /// <summary>
    /// Marshals to the UI thread through the dispatcher before touching controls; stopping and
    /// restarting the timer gives each new message a full three seconds.
    /// </summary>
    private void OnNotified(string message) => Dispatcher.BeginInvoke(() =>
    {
        StatusText.Text = message;
        _statusTimer.Stop();
        _statusTimer.Start();
    });

    private async Task RenderAsync()
    {
        // Claims a new version before any await so that a later call invalidates this one.
        var version = ++_version;
        var language = EffectiveLanguage;
        var isJson = language == "json";
        var format = FormatBox.IsChecked == true;
        FormatBox.Visibility = isJson ? Visibility.Visible : Visibility.Collapsed;

        var (shown, note) = await Task.Run(() =>
        {
            if (!isJson) return (_text, null);
            var result = JsonFormatter.Format(_text);
            // Invalid JSON still produces a note; with formatting on, result.Text is shown anyway
            // and the note says so.
            string? problem = result.IsValid ? null
                : "Formato JSON com erro (" + result.Error + ")" + (format ? " — exibido formatado assim mesmo" : "");
            return (format ? result.Text : _text, problem);
        });

        // A newer render started during the await, so this stale result is dropped.
        if (version != _version) return;
        _shown = shown;
        NoteText.Text = note ?? "";

        var tooBig = _shown.Length > MaxHighlightChars;
        var highlight = language != CodeLanguages.PlainText && !tooBig;
        // The too-big notice applies only to languages that would otherwise be highlighted.
        UpdateInfo(language, tooBig && language != CodeLanguages.PlainText);

        if (!highlight)
        {
            CodeBox.Visibility = Visibility.Collapsed;
            PlainBox.Visibility = Visibility.Visible;
            PlainBox.Text = _shown;
            return;
        }

        var tokens = await Task.Run(() => SyntaxHighlighter.Tokenize(shown, language));
        // Rechecked after the second await for the same reason.
        if (version != _version) return;
        CodeBox.Document = BuildDocument(tokens);
        PlainBox.Visibility = Visibility.Collapsed;
        CodeBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds one paragraph of coloured runs, filling gaps between tokens with uncoloured text.
    /// Tokens that overlap earlier output, are empty or run past the end are skipped; with tokens
    /// at 0–3 and 2–5, the second starts before cursor 3 and is dropped.
    /// </summary>
    private FlowDocument BuildDocument(List<CodeToken> tokens)
    {
        // A missing resource gives a null brush, and kinds not listed here, such as Plain, get
        // none; either way the run keeps the default colour.
        var brushes = new Dictionary<TokenKind, Brush?>
        {
            [TokenKind.Keyword] = Brush("SyntaxKeywordBrush"),
            [TokenKind.String] = Brush("SyntaxStringBrush"),
            [TokenKind.Comment] = Brush("SyntaxCommentBrush"),
            [TokenKind.Number] = Brush("SyntaxNumberBrush"),
            [TokenKind.Type] = Brush("SyntaxTypeBrush"),
            [TokenKind.Function] = Brush("SyntaxFunctionBrush"),
            [TokenKind.Tag] = Brush("SyntaxTagBrush"),
            [TokenKind.Attribute] = Brush("SyntaxAttributeBrush"),
            [TokenKind.Variable] = Brush("SyntaxVariableBrush")
        };

        var paragraph = new Paragraph { Margin = new Thickness(0) };
        void Emit(int start, int length, TokenKind kind)
        {
            // Splits on newlines to emit explicit LineBreaks, drops the carriage return of CRLF
            // endings and expands tabs to four spaces.
            var pieces = _shown.Substring(start, length).Split('\n');
            brushes.TryGetValue(kind, out var brush);
            for (var i = 0; i < pieces.Length; i++)
            {
                if (i > 0) paragraph.Inlines.Add(new LineBreak());
                var line = pieces[i].TrimEnd('\r').Replace("\t", "    ");
                // Empty pieces add no run, but the LineBreak before them still keeps blank lines.
                if (line.Length == 0) continue;
                var run = new Run(line);
                if (brush is not null) run.Foreground = brush;
                paragraph.Inlines.Add(run);
            }
        }

        var cursor = 0;
        // The cursor marks the end of text already emitted.
        foreach (var token in tokens.OrderBy(t => t.Start))
        {
            if (token.Start < cursor || token.Length <= 0 || token.Start + token.Length > _shown.Length)
                continue;
            if (token.Start > cursor) Emit(cursor, token.Start - cursor, TokenKind.Plain);
            Emit(token.Start, token.Length, token.Kind);
            cursor = token.Start + token.Length;
        }
        // Emits whatever follows the last accepted token.
        if (cursor < _shown.Length) Emit(cursor, _shown.Length - cursor, TokenKind.Plain);

        // A NaN page width lets text wrap to the viewer, while the 100000 width effectively turns
        // wrapping off.
        return new FlowDocument(paragraph)
        {
            PagePadding = new Thickness(0),
            FontFamily = CodeBox.FontFamily,
            FontSize = _fontSize,
            PageWidth = WrapBox.IsChecked == true ? double.NaN : 100000
        };
    }

    private Brush? Brush(string key) => TryFindResource(key) as Brush;

    private void UpdateInfo(string language, bool tooBigForHighlight)
    {
        // Newlines plus one, so empty text reports 1 line and "a\nb" reports 2.
        var lines = _shown.Count(c => c == '\n') + 1;
        var text = $"{_shown.Length:N0} caracteres · {lines:N0} linhas";
        if (_isFileList) text += " · lista de arquivos";
        else if (tooBigForHighlight) text += " · realce desligado (texto muito grande)";
        else
        {
            // The detected suffix appears only while Automático is selected and the language isn't
            // plain text.
            var autoDetected = (LanguageBox.SelectedItem as LanguageChoice)?.Id is null;
            text += " · " + CodeLanguages.NameOf(language)
                + (autoDetected && language != CodeLanguages.PlainText ? " (detectada)" : "");
        }
        InfoText.Text = text;
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || LanguageBox.SelectedItem is not LanguageChoice choice) return;
        // Saving and re-rendering run concurrently; a failed save only shows a status message and
        // doesn't stop the new render.
        _ = SaveLanguageAsync(choice.Id);
        _ = RenderAsync();
    }

    private async Task SaveLanguageAsync(string? id)
    {
        // Any failure is reported in the status bar instead of escaping the unawaited task.
        try { await _history.SetLanguageAsync(_id, id); }
        catch (Exception) { StatusText.Text = "Não foi possível guardar a linguagem."; }
    }

    private void OnFormatChanged(object sender, RoutedEventArgs e) => _ = RenderAsync();

    private void OnWrapChanged(object sender, RoutedEventArgs e)
    {
        var wrap = WrapBox.IsChecked == true;
        PlainBox.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Adjusts the existing document in place instead of re-rendering.
        if (CodeBox.Document is { } doc) doc.PageWidth = wrap ? double.NaN : 100000;
    }

    private void OnCopy(object sender, RoutedEventArgs e) => _ = _actions.CopyAsync(_id);

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (_isFileList) return;
        // The export extension follows the effective language, so an auto-detected language also
        // picks the extension.
        _ = _actions.ExportAsync(_id, ExportNaming.ExtensionForLanguage(EffectiveLanguage));
    }

    private void OnSmaller(object sender, RoutedEventArgs e) => ChangeFont(-1);
    private void OnLarger(object sender, RoutedEventArgs e) => ChangeFont(1);

    private void ChangeFont(double delta)
    {
        // Kept between 8 and 40; at 40, a further increase leaves it at 40.
        _fontSize = Math.Clamp(_fontSize + delta, 8, 40);
        ApplyFontSize();
    }

    private void ApplyFontSize()
    {
        PlainBox.FontSize = _fontSize;
        CodeBox.FontSize = _fontSize;
        // The document carries its own FontSize from BuildDocument, so it is updated alongside
        // CodeBox.
        if (CodeBox.Document is { } doc) doc.FontSize = _fontSize;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // Each wheel event changes the size by one step, whatever the size of its delta.
        ChangeFont(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            // Ctrl+S goes through OnSave, so file lists still ignore it.
            case Key.S when Keyboard.Modifiers.HasFlag(ModifierKeys.Control): OnSave(sender, e); break;
            case Key.OemPlus or Key.Add when Keyboard.Modifiers.HasFlag(ModifierKeys.Control): ChangeFont(1); break;
            case Key.OemMinus or Key.Subtract when Keyboard.Modifiers.HasFlag(ModifierKeys.Control): ChangeFont(-1); break;
            // Other keys return without being marked handled.
            default: return;
        }
        e.Handled = true;
    }
}
