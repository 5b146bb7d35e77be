/*
 * Covers NoteService: folders, note flags and tags, trash with retention, and turning clipboard
 * items into notes. Notes share TestStore's in-memory image storage and manual clock with the
 * history service, so the tests can check image copies and purges by age. The service normalises
 * name, color and tag input, and the assertions pin down those rules.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

namespace ClipManager.Tests.Data;

public sealed class NoteTests : IDisposable
{
    private readonly TestStore _store = new();

    public void Dispose() => _store.Dispose();

    private Task<IReadOnlyList<Note>> Query(NoteQuery query) => _store.Notes.QueryAsync(query);

    [Fact]
    public async Task Folders_keep_unique_names_and_deleting_one_unfiles_its_notes()
    {
        // Folder names are trimmed and colors are stored as uppercase hex.
        var recipes = await _store.Notes.CreateFolderAsync(" Receitas ", "#12a594");
        Assert.Equal("Receitas", recipes.Name);
        Assert.Equal("#12A594", recipes.Color);
        // A name that differs only in case, or an empty name, is refused.
        await Assert.ThrowsAsync<UserMessageException>(() => _store.Notes.CreateFolderAsync("receitas", null!));
        await Assert.ThrowsAsync<UserMessageException>(() => _store.Notes.CreateFolderAsync("", null!));
        // An unreadable color falls back to NoteColors.Default instead of failing, and the rename
        // still applies.
        await _store.Notes.UpdateFolderAsync(recipes.Id, "Cozinha", "invalida");
        Assert.Equal(NoteColors.Default.Hex, Assert.Single(await _store.Notes.GetFoldersAsync()).Color);

        var note = await _store.Notes.CreateAsync(recipes.Id, "Bolo", "farinha");
        Assert.Equal("Cozinha", Assert.Single(await Query(new NoteQuery { Scope = NoteScope.Folder, FolderId = recipes.Id })).FolderName);
        // Deleting a folder keeps its notes and clears their FolderId, so they show as unfiled.
        await _store.Notes.DeleteFolderAsync(recipes.Id);

        Assert.Null((await _store.Notes.GetAsync(note.Id))!.FolderId);
        Assert.Single(await Query(new NoteQuery { Scope = NoteScope.Unfiled }));
    }

    [Fact]
    public async Task Notes_are_tagged_pinned_favorited_moved_and_searched()
    {
        var folder = await _store.Notes.CreateFolderAsync("Pasta", null!);
        var first = await _store.Notes.CreateAsync(null, "Primeira", "texto comum");
        // A title with a line break is stored with the break replaced by a space.
        var second = await _store.Notes.CreateAsync(null, "Segunda\nlinha", "sobre viagens");
        await _store.Notes.UpdateAsync(first.Id, "Primeira", "lembrar do aeroporto");
        // Tags lose '#' and punctuation, and case-only duplicates collapse into the first
        // spelling. They come back sorted without case, so "praia" precedes "Viagem".
        await _store.Notes.SetTagsAsync(first.Id, ["#Viagem", "viagem", "praia!"]);
        await _store.Notes.SetPinnedAsync(second.Id, true);
        await _store.Notes.SetFavoriteAsync(first.Id, true);
        await _store.Notes.SetFolderAsync(first.Id, folder.Id);

        // The pinned second note leads the default order, although the first was edited later.
        Assert.Equal(second.Id, (await Query(new NoteQuery()))[0].Id);
        Assert.Equal("Segunda linha", (await _store.Notes.GetAsync(second.Id))!.Title);
        Assert.Equal(["praia", "Viagem"], (await _store.Notes.GetAsync(first.Id))!.Tags);
        // Tag lookup ignores case.
        Assert.Equal(first.Id, Assert.Single(await Query(new NoteQuery { Tag = "viagem" })).Id);
        Assert.Equal(first.Id, Assert.Single(await Query(new NoteQuery { Search = "aeroporto" })).Id);
        // "Pa" matches only through the folder name "Pasta". No title, body or tag of either note
        // contains it.
        Assert.Equal(first.Id, Assert.Single(await Query(new NoteQuery { Search = "Pa" })).Id);
        Assert.Equal(first.Id, Assert.Single(await Query(new NoteQuery { Scope = NoteScope.Favorites })).Id);
        var counts = await _store.Notes.GetCountsAsync();
        // Filing the first note leaves only the pinned note unfiled, and nothing is in trash.
        Assert.Equal((2, 1, 1, 1, 0), (counts.All, counts.Pinned, counts.Favorites, counts.Unfiled, counts.Trash));
        Assert.Equal(1, counts.PerFolder[folder.Id]);
        // Each tag comes with its note count, and "praia" is first in the list.
        Assert.Equal(new TagCount("praia", 1), (await _store.Notes.GetTagsAsync())[0]);
    }

    [Fact]
    public async Task Trash_restore_empty_and_retention_purge()
    {
        var kept = await _store.Notes.CreateAsync(null, "fica", "");
        var old = await _store.Notes.CreateAsync(null, "antiga", "");
        var recent = await _store.Notes.CreateAsync(null, "recente", "");
        await _store.Notes.DeleteAsync(kept.Id);
        await _store.Notes.RestoreAsync(kept.Id);
        await _store.Notes.DeleteAsync(old.Id);
        // Forty days pass between trashing "antiga" and "recente", so only "antiga" is older than
        // a 30-day retention.
        _store.Clock.Advance(TimeSpan.FromDays(40));
        await _store.Notes.DeleteAsync(recent.Id);

        // A retention of 0 days purges nothing.
        Assert.Equal(0, await _store.Notes.PurgeTrashAsync(0));
        Assert.Equal(1, await _store.Notes.PurgeTrashAsync(30));
        Assert.Equal(recent.Id, Assert.Single(await Query(new NoteQuery { Scope = NoteScope.Trash })).Id);
        await _store.Notes.EmptyTrashAsync();
        Assert.Equal(kept.Id, Assert.Single(await Query(new NoteQuery())).Id);
        Assert.Empty(await Query(new NoteQuery { Scope = NoteScope.Trash }));
    }

    [Fact]
    public async Task Clipboard_items_become_notes_with_their_own_image_copy()
    {
        // The title is the first non-blank line, trimmed.
        var text = await _store.AddTextAsync("\n  Título da nota\ncorpo");
        var fromText = await _store.Notes.CreateFromClipboardItemAsync(text, null);
        Assert.Equal(("Título da nota", NoteKind.Text, text), (fromText.Title, fromText.Kind, fromText.SourceItemId!.Value));

        await _store.Capture.HandleAsync(TestStore.Text("") with { Type = ClipboardItemType.Image, ImagePng = [5, 6] });
        var image = (await _store.History.QueryAsync(new ItemQuery { Type = ClipboardItemType.Image }))[0];
        var fromImage = await _store.Notes.CreateFromClipboardItemAsync(image.Id, null);
        Assert.Equal(NoteKind.Image, fromImage.Kind);
        // The note gets its own image file, so it survives when the source item is deleted
        // permanently.
        Assert.NotEqual(image.ImagePath, fromImage.ImagePath);

        await _store.History.DeletePermanentlyAsync(image.Id);
        Assert.Equal([5, 6], _store.Images.Files[fromImage.ImagePath!]);
        await _store.Notes.DeletePermanentlyAsync(fromImage.Id);
        Assert.Empty(_store.Images.Files);
        // The source item is gone, so conversion fails with a user message.
        await Assert.ThrowsAsync<UserMessageException>(() => _store.Notes.CreateFromClipboardItemAsync(image.Id, null));
    }
}
