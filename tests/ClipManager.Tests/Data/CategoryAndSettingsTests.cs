/*
 * Checks CategoryService name rules and change events, and SettingsService round-trips through
 * SettingsRepository. A second SettingsService over the same repository models a restart, so its
 * values must come from storage and not from the first instance's memory.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace ClipManager.Tests.Data;

public sealed class CategoryAndSettingsTests : IDisposable
{
    private readonly TestStore _store = new();

    public void Dispose() => _store.Dispose();

    [Fact]
    public async Task Categories_are_created_renamed_and_deleted_with_their_rules()
    {
        var changes = 0;
        // Counts every Changed event. The final check only requires at least five across the calls
        // below, not an exact number.
        _store.Categories.Changed += (_, _) => changes++;
        var work = await _store.Categories.CreateAsync("  Trabalho ");
        var home = await _store.Categories.CreateAsync("Casa");
        Assert.Equal("Trabalho", work.Name);
        Assert.True(home.SortOrder > work.SortOrder);

        // Names are compared trimmed and without case, so "trabalho" clashes with "Trabalho", and
        // a blank name is refused.
        await Assert.ThrowsAsync<CategoryException>(() => _store.Categories.CreateAsync("trabalho"));
        await Assert.ThrowsAsync<CategoryException>(() => _store.Categories.CreateAsync("   "));
        await Assert.ThrowsAsync<CategoryException>(() => _store.Categories.RenameAsync(home.Id, "TRABALHO"));
        // Renaming a category to a different casing of its own name is allowed.
        await _store.Categories.RenameAsync(work.Id, "trabalho");

        var item = await _store.AddTextAsync("x");
        await _store.History.SetCategoryAsync(item, work.Id);
        Assert.Equal(1, (await _store.Categories.GetCountsAsync())[work.Id]);

        // Deleting the category keeps its item in history with no category, and the category drops
        // out of the counts.
        await _store.Categories.DeleteAsync(work.Id);
        Assert.Equal(["Casa"], (await _store.Categories.GetAllAsync()).Select(c => c.Name));
        Assert.Null((await _store.History.GetAsync(item))!.CategoryId);
        Assert.Empty(await _store.Categories.GetCountsAsync());
        Assert.True(changes >= 5);
    }

    [Fact]
    public async Task Saved_settings_are_read_back_and_bad_values_give_defaults()
    {
        var saved = new AppSettings { MaxItems = 250, Theme = ThemeMode.Dark, IgnoredApps = ["winword.exe"], DefaultTargetId = 7 };
        await _store.Settings.SaveAsync(saved);

        var reloaded = new SettingsService(_store.SettingsRepository, NullLogger<SettingsService>.Instance);
        await reloaded.InitializeAsync();
        Assert.Equal(250, reloaded.Current.MaxItems);
        Assert.Equal(ThemeMode.Dark, reloaded.Current.Theme);
        Assert.Equal(["winword.exe"], reloaded.Current.IgnoredApps);
        Assert.Equal(7, reloaded.Current.DefaultTargetId);

        // Unparseable JSON under the "app" key makes a fresh service fall back to AppSettings
        // defaults. That includes a hotkey that parses to HotkeyGesture.Default.
        await _store.SettingsRepository.SetAsync("app", "{não é json");
        var broken = new SettingsService(_store.SettingsRepository, NullLogger<SettingsService>.Instance);
        await broken.InitializeAsync();
        Assert.Equal(new AppSettings().MaxItems, broken.Current.MaxItems);
        Assert.Equal(HotkeyGesture.Default, HotkeyGesture.ParseOrDefault(broken.Current.QuickPopupHotkey));
    }
}
