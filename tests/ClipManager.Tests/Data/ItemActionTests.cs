/*
 * Drives copy, paste and context actions through ClipboardService, ClipboardPasteService and
 * ContextActionService, built over TestStore. Fakes replace the clipboard writer, the paste call
 * and the shell launcher. The fakes only record calls or return a fixed value, so the tests assert
 * on what was written or opened. The services share TestStore's InternalWrites tracker, so when
 * their writes come back through capture they are skipped as the app's own.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace ClipManager.Tests.Data;

/// <summary>Copy, paste and the per-item context action, through the Core services as the app joins them.</summary>
public sealed class ItemActionTests : IDisposable
{
    private readonly TestStore _store = new();
    private readonly RecordingClipboard _writer = new();

    public void Dispose() => _store.Dispose();

    /// <summary>
    /// A new ClipboardService per call, all sharing one RecordingClipboard, so Written gathers
    /// every write in the test.
    /// </summary>
    private ClipboardService Clipboard() => new(_store.History, _store.Images, _writer, _store.InternalWrites);

    [Fact]
    public async Task Copying_an_item_writes_it_marks_it_used_and_its_echo_is_not_captured_again()
    {
        var id = await _store.AddTextAsync("texto copiado");
        await Clipboard().CopyToClipboardAsync(id);

        Assert.Equal(new ClipboardPayload(ClipboardItemType.Text, "texto copiado"), _writer.Written.Single());
        // UseCount goes from 0 to 1 on the copy.
        Assert.Equal(1, (await _store.History.GetAsync(id))!.UseCount);
        // Capturing the copied text afterwards is seen as the app's own write, not a new item.
        Assert.Equal(CaptureOutcome.SkippedInternalWrite, await _store.Capture.HandleAsync(TestStore.Text("texto copiado")));
    }

    [Fact]
    public async Task File_lists_are_copied_back_only_while_their_files_exist()
    {
        // Real files under the temporary root, because the copy checks the file system.
        var existing = Path.Combine(_store.Paths.Root, "a.txt");
        File.WriteAllText(existing, "x");
        var gone = Path.Combine(_store.Paths.Root, "sumiu.txt");
        await _store.Capture.HandleAsync(TestStore.Text(existing + "\n" + gone) with { Type = ClipboardItemType.FileList });
        var id = (await _store.History.QueryAsync(new ItemQuery()))[0].Id;

        await Clipboard().CopyToClipboardAsync(id);
        // Only the path that still exists is written back. The missing one is dropped.
        Assert.Equal(existing, _writer.Written.Single().Text);

        File.Delete(existing);
        // Once no listed file exists, the copy is refused with a user-facing message.
        await Assert.ThrowsAsync<UserMessageException>(() => Clipboard().CopyToClipboardAsync(id));
    }

    /// <summary>
    /// A null result means no target window. The service then receives null and the outcome is
    /// CopiedNoTarget.
    /// </summary>
    [Theory]
    [InlineData(null, PasteOutcome.CopiedNoTarget)]
    [InlineData(PasteResult.Pasted, PasteOutcome.Pasted)]
    [InlineData(PasteResult.TargetNotFound, PasteOutcome.CopiedNoTarget)]
    [InlineData(PasteResult.TargetElevated, PasteOutcome.CopiedTargetElevated)]
    [InlineData(PasteResult.FocusFailed, PasteOutcome.CopiedFocusFailed)]
    [InlineData(PasteResult.SendFailed, PasteOutcome.CopiedSendFailed)]
    public async Task Paste_always_copies_and_reports_why_nothing_was_pasted(PasteResult? result, PasteOutcome expected)
    {
        var id = await _store.AddTextAsync("colar");
        // FixedPaste needs some result even when it is never reached, so Pasted fills in for the
        // null case.
        var paste = new ClipboardPasteService(Clipboard(), new FixedPaste(result ?? PasteResult.Pasted), NullLogger<ClipboardPasteService>.Instance);

        Assert.Equal(expected, await paste.CopyAndPasteAsync(id, result is null ? null : new WindowHandle(42)));
        // Every outcome writes exactly one payload, so the text is on the clipboard even when
        // pasting fails.
        Assert.Single(_writer.Written);
    }

    [Fact]
    public async Task Context_actions_open_urls_copy_emails_and_suggest_a_file_extension()
    {
        var launcher = new RecordingLauncher();
        var actions = new ContextActionService(_store.History, launcher, _writer, _store.InternalWrites);

        // A bare www address is opened as an https URL.
        var url = await actions.ExecuteAsync(await _store.AddTextAsync("www.exemplo.com/pagina"));
        Assert.Equal("https://www.exemplo.com/pagina", launcher.Opened.Single());
        Assert.Equal(ContextActionKind.OpenUrl, url.Kind);

        // The mailto: prefix is stripped and the address is copied, and that write is then skipped
        // by capture.
        var email = await actions.ExecuteAsync(await _store.AddTextAsync("mailto:ana@exemplo.com"));
        Assert.Equal("ana@exemplo.com", _writer.Written.Single().Text);
        Assert.Equal(CaptureOutcome.SkippedInternalWrite, await _store.Capture.HandleAsync(TestStore.Text("ana@exemplo.com")));
        Assert.Equal(ContextActionKind.CopyEmail, email.Kind);

        // SQL-looking text is offered for saving, with ".sql" as the suggested extension in
        // Payload.
        var sql = await actions.ExecuteAsync(await _store.AddTextAsync("SELECT * FROM itens WHERE id = 1"));
        Assert.Equal((ContextActionKind.SaveAsFile, ".sql"), (sql.Kind, sql.Payload));

        // Plain text with no recognised pattern gives a user-facing error instead of an action.
        await Assert.ThrowsAsync<UserMessageException>(async () => await actions.ExecuteAsync(await _store.AddTextAsync("só texto")));
    }

    private sealed class RecordingClipboard : IClipboardWriter
    {
        /// <summary>
        /// Keeps each payload in order instead of touching the system clipboard.
        /// </summary>
        public List<ClipboardPayload> Written { get; } = [];

        public Task WriteAsync(ClipboardPayload payload, CancellationToken ct = default)
        {
            Written.Add(payload);
            return Task.CompletedTask;
        }
    }

    private sealed class FixedPaste(PasteResult result) : IPasteService
    {
        /// <summary>
        /// Returns the same PasteResult for every target.
        /// </summary>
        public Task<PasteResult> PasteIntoWindowAsync(WindowHandle target, CancellationToken ct = default) => Task.FromResult(result);
    }

    private sealed class RecordingLauncher : IShellLauncher
    {
        public List<string> Opened { get; } = [];

        /// <summary>
        /// Records AbsoluteUri, which shows the https scheme added to a bare www address.
        /// </summary>
        public void OpenUrl(Uri uri) => Opened.Add(uri.AbsoluteUri);

        public void ShowInFolder(string path) => Opened.Add(path);
    }
}
