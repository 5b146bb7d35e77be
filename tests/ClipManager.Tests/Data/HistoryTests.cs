/*
 * Exercises ClipboardHistoryService queries and edits on items captured through TestStore.
 * TestStore advances the manual clock one minute per added text, so time order is stable.
 * ItemQuery combines scope, type, date, search and pinned-first ordering, and the tests check each
 * of these alongside the navigation counts. DeleteAsync only moves an item to trash, while
 * DeletePermanentlyAsync and EmptyTrashAsync remove rows and image files.
 */
using ClipManager.Core.Models;

namespace ClipManager.Tests.Data;

public sealed class HistoryTests : IDisposable
{
    private readonly TestStore _store = new();

    public void Dispose() => _store.Dispose();

    private Task<IReadOnlyList<ClipboardItem>> Query(ItemQuery query) => _store.History.QueryAsync(query);

    [Fact]
    public async Task Search_uses_full_text_for_three_characters_and_like_below()
    {
        var report = await _store.AddTextAsync("relatório mensal de vendas");
        await _store.AddTextAsync("lista 50%_off");
        var category = await _store.Categories.CreateAsync("Financeiro");
        await _store.History.SetCategoryAsync(report, category.Id);

        // "mensal" is at least three characters long, so it goes through full-text search.
        Assert.Equal(report, Assert.Single(await Query(new ItemQuery { Search = "mensal" })).Id);
        // A two-character search uses LIKE, and % and _ must match literally here. Read as
        // wildcards, they would match both items and Single would fail.
        Assert.Single(await Query(new ItemQuery { Search = "%_" }));
        // The quote and OR inside the search must not act as full-text syntax. Read as an OR
        // query, it would find the report.
        Assert.Empty(await Query(new ItemQuery { Search = "off\" OR vendas" }));
        // Search also matches the category name, so "financ" finds the item filed under
        // Financeiro.
        Assert.Equal(report, Assert.Single(await Query(new ItemQuery { Search = "financ" })).Id);
        // The single letter "s" goes the short path and matches both texts.
        Assert.Equal(2, await _store.History.CountAsync(new ItemQuery { Search = "s" }));
    }

    [Fact]
    public async Task Scopes_filters_and_counts_follow_the_item_flags()
    {
        var a = await _store.AddTextAsync("a");
        var b = await _store.AddTextAsync("b");
        var c = await _store.AddTextAsync("c");
        // The fourth live item is an image, used by the Type filter below.
        await _store.Capture.HandleAsync(TestStore.Text("") with { Type = ClipboardItemType.Image, ImagePng = [9] });

        await _store.History.SetPinnedAsync(a, true);
        await _store.History.SetFavoriteAsync(b, true);
        await _store.History.DeleteAsync(c);

        // Pinned items sort first by default. With PinnedFirst off, a different item leads.
        Assert.Equal(a, (await Query(new ItemQuery()))[0].Id);
        Assert.NotEqual(a, (await Query(new ItemQuery { PinnedFirst = false }))[0].Id);
        Assert.Equal(a, Assert.Single(await Query(new ItemQuery { Scope = ItemScope.Pinned })).Id);
        Assert.Equal(b, Assert.Single(await Query(new ItemQuery { Scope = ItemScope.Favorites })).Id);
        Assert.Equal(c, Assert.Single(await Query(new ItemQuery { Scope = ItemScope.Trash })).Id);
        Assert.Single(await Query(new ItemQuery { Type = ClipboardItemType.Image }));
        // Since equal to the current clock admits only the image. The texts were captured earlier,
        // because AddTextAsync advances the clock after each one.
        Assert.Single(await Query(new ItemQuery { Since = _store.Clock.GetUtcNow() }));
        // Three live items remain because the trashed one no longer counts as history. The other
        // counts are 1 because each flag is on a single item.
        Assert.Equal(new NavigationCounts(3, 1, 1, 1), await _store.History.GetNavigationCountsAsync());

        await _store.History.RestoreAsync(c);
        Assert.Equal(0, (await _store.History.GetNavigationCountsAsync()).Trash);
    }

    [Fact]
    public async Task Edits_change_title_text_hash_and_category()
    {
        var id = await _store.AddTextAsync("texto original");
        // Titles are trimmed. Editing the text sets IsEdited and changes the stored hash, so
        // capturing the new text is a repeat of this item.
        await _store.History.SetTitleAsync(id, "  Meu título ");
        await _store.History.UpdateTextAsync(id, "texto editado");
        var category = await _store.Categories.CreateAsync("Ideias");
        await _store.History.SetCategoryAsync(id, category.Id);

        var item = (await _store.History.GetAsync(id))!;
        Assert.Equal("Meu título", item.Title);
        Assert.Equal("texto editado", item.TextContent);
        Assert.True(item.IsEdited);
        Assert.Equal("Ideias", item.CategoryName);
        Assert.Equal(CaptureOutcome.MovedToTop, await _store.Capture.HandleAsync(TestStore.Text("texto editado")));
        Assert.Single(await Query(new ItemQuery { Search = "editado" }));

        // A title of only whitespace clears it to null.
        await _store.History.SetTitleAsync(id, "   ");
        Assert.Null((await _store.History.GetAsync(id))!.Title);
    }

    [Fact]
    public async Task Deleting_permanently_and_emptying_trash_remove_rows_and_image_files()
    {
        // The image is the only item so far, so index 0 of the query is its Id.
        await _store.Capture.HandleAsync(TestStore.Text("") with { Type = ClipboardItemType.Image, ImagePng = [1] });
        var image = (await Query(new ItemQuery()))[0].Id;
        var text = await _store.AddTextAsync("t");
        await _store.AddTextAsync("u");

        await _store.History.DeletePermanentlyAsync(image);
        // Permanent deletion removes both the image and its thumbnail entry from storage.
        Assert.Empty(_store.Images.Files);
        Assert.Null(await _store.History.GetAsync(image));

        await _store.History.DeleteAsync(text);
        await _store.History.EmptyTrashAsync();
        // Only "u" is left: one live item, and nothing pinned, favorited or in trash.
        Assert.Equal(new NavigationCounts(1, 0, 0, 0), await _store.History.GetNavigationCountsAsync());
    }

    [Fact]
    public async Task Clear_history_keeps_pinned_favorite_and_categorised_items()
    {
        var pinned = await _store.AddTextAsync("p");
        var favorite = await _store.AddTextAsync("f");
        var categorised = await _store.AddTextAsync("c");
        await _store.AddTextAsync("x");
        var trashed = await _store.AddTextAsync("y");
        await _store.History.SetPinnedAsync(pinned, true);
        await _store.History.SetFavoriteAsync(favorite, true);
        await _store.History.SetCategoryAsync(categorised, (await _store.Categories.CreateAsync("K")).Id);
        await _store.History.DeleteAsync(trashed);

        // Two rows go: the plain item and the one already in trash. The pinned, favorite and
        // categorised items count as persistent and stay.
        Assert.Equal(2, await _store.History.ClearHistoryAsync());
        var left = await Query(new ItemQuery());
        Assert.Equal([pinned, favorite, categorised], left.Select(i => i.Id).Order());
        Assert.All(left, i => Assert.True(i.IsPersistent));
    }
}
