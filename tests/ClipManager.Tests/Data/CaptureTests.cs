/*
 * Exercises the clipboard capture pipeline against a real migrated database. Snapshots built with
 * TestStore.Text go through Capture.HandleAsync, and each test checks the returned CaptureOutcome
 * and then what History reports. Each test class gets its own TestStore through the field, and
 * Dispose removes its temporary folder, so no rows or files carry over between tests. When the
 * same text or image bytes are copied a second time, the outcome is MovedToTop and no new row is
 * added.
 */
using ClipManager.Core.Models;
using ClipManager.Core.Services;

namespace ClipManager.Tests.Data;

public sealed class CaptureTests : IDisposable
{
    private readonly TestStore _store = new();

    public void Dispose() => _store.Dispose();

    [Fact]
    public async Task Text_is_added_and_a_repeat_copy_moves_it_to_the_top()
    {
        var first = await _store.AddTextAsync("olá mundo");
        await _store.AddTextAsync("outro texto");

        // The repeat copy of the first text must not add a row. It returns MovedToTop, keeps the
        // original Id, becomes first in the default query, and the history count stays at 2.
        Assert.Equal(CaptureOutcome.MovedToTop, await _store.Capture.HandleAsync(TestStore.Text("olá mundo")));
        var items = await _store.History.QueryAsync(new ItemQuery { Search = "mundo" });
        var item = Assert.Single(items);
        Assert.Equal(first, item.Id);
        Assert.Equal("olá mundo", item.PreviewText);
        // SourceProcess comes from the SourceInfo that TestStore.Text builds, whose process
        // defaults to notepad.exe.
        Assert.Equal("notepad.exe", item.SourceProcess);
        Assert.Equal(first, (await _store.History.QueryAsync(new ItemQuery()))[0].Id);
        Assert.Equal(2, (await _store.History.GetNavigationCountsAsync()).History);
    }

    [Fact]
    public async Task Skipped_snapshots_leave_history_unchanged()
    {
        // Each skip reason is checked in turn. The pause flag is cleared right away so that the
        // later snapshots reach the other checks.
        _store.CaptureState.IsPaused = true;
        Assert.Equal(CaptureOutcome.SkippedPaused, await _store.Capture.HandleAsync(TestStore.Text("a")));
        _store.CaptureState.IsPaused = false;

        // Two routes mark a write as the app's own: the IsOwnWrite flag on the snapshot, and a
        // hash registered with InternalWrites.Expect before the same text arrives.
        Assert.Equal(CaptureOutcome.SkippedInternalWrite, await _store.Capture.HandleAsync(TestStore.Text("a") with { IsOwnWrite = true }));
        _store.InternalWrites.Expect(ContentHasher.HashText("escrito pelo app"));
        Assert.Equal(CaptureOutcome.SkippedInternalWrite, await _store.Capture.HandleAsync(TestStore.Text("escrito pelo app")));
        Assert.Equal(CaptureOutcome.SkippedExcludedByOwner, await _store.Capture.HandleAsync(TestStore.Text("senha") with { IsExcludedByOwner = true }));

        // The ignore list holds "KeePass" while the snapshot's process is "keepass.exe", so the
        // match must accept a different case and the .exe suffix.
        await _store.Settings.SaveAsync(new AppSettings { IgnoredApps = ["KeePass"] });
        Assert.Equal(CaptureOutcome.SkippedIgnoredApp, await _store.Capture.HandleAsync(TestStore.Text("x", process: "keepass.exe")));

        Assert.Equal(CaptureOutcome.SkippedUnsupported, await _store.Capture.HandleAsync(TestStore.Text("x") with { Type = ClipboardItemType.Unknown }));
        Assert.Equal(CaptureOutcome.SkippedEmpty, await _store.Capture.HandleAsync(TestStore.Text("")));
        // An image snapshot with no PNG bytes also counts as empty, even though its type is
        // supported.
        Assert.Equal(CaptureOutcome.SkippedEmpty, await _store.Capture.HandleAsync(TestStore.Text("") with { Type = ClipboardItemType.Image }));

        // None of the skipped snapshots may leave a row behind.
        Assert.Equal(0, (await _store.History.GetNavigationCountsAsync()).History);
    }

    [Fact]
    public async Task Capture_target_puts_new_and_repeated_items_in_the_category()
    {
        var existing = await _store.AddTextAsync("já existia");
        var category = await _store.Categories.CreateAsync("Trabalho");
        // From here on, both a new capture and a repeat of an older item are filed into this
        // category.
        _store.CaptureState.TargetCategoryId = category.Id;

        await _store.AddTextAsync("novo");
        await _store.Capture.HandleAsync(TestStore.Text("já existia"));

        var inCategory = await _store.History.QueryAsync(new ItemQuery { Scope = ItemScope.Category, CategoryId = category.Id });
        Assert.Equal(2, inCategory.Count);
        Assert.All(inCategory, i => Assert.Equal("Trabalho", i.CategoryName));
        Assert.Contains(inCategory, i => i.Id == existing);
    }

    [Fact]
    public async Task File_list_and_image_are_stored_with_their_previews()
    {
        // A file list is newline-separated paths. The preview counts the entries and shows each
        // last segment, including a folder written with a trailing slash.
        var files = TestStore.Text("/docs/a.txt\n/docs/Fotos/") with { Type = ClipboardItemType.FileList };
        Assert.Equal(CaptureOutcome.Added, await _store.Capture.HandleAsync(files));
        var png = new byte[] { 1, 2, 3 };
        var image = TestStore.Text("") with { Type = ClipboardItemType.Image, ImagePng = png };
        Assert.Equal(CaptureOutcome.Added, await _store.Capture.HandleAsync(image));

        var items = await _store.History.QueryAsync(new ItemQuery());
        var list = items.Single(i => i.Type == ClipboardItemType.FileList);
        Assert.Equal("2 itens: a.txt, Fotos", list.PreviewText);
        var stored = items.Single(i => i.Type == ClipboardItemType.Image);
        // The PNG bytes are kept in the in-memory storage under the returned ImagePath, and
        // ContentSize is their length, 3 here.
        Assert.Equal(png, _store.Images.Files[stored.ImagePath!]);
        Assert.Equal(3, stored.ContentSize);
        // Capturing the same image bytes again counts as a repeat, not a new item.
        Assert.Equal(CaptureOutcome.MovedToTop, await _store.Capture.HandleAsync(image));
    }
}
