/*
 * Checks the retention rules of ClipboardHistoryService: the item cap on insert, deletion by age,
 * a storage cap, and trash purge with orphan image cleanup. SeedAsync builds the same starting set
 * for each test. LiveIds returns the ids of non-trashed items sorted, so expected lists are
 * written in id order. In each case here the pinned item survives, although it is the oldest.
 */
using ClipManager.Core.Models;

namespace ClipManager.Tests.Data;

public sealed class RetentionTests : IDisposable
{
    private readonly TestStore _store = new();

    public void Dispose() => _store.Dispose();

    /// <summary>Four discardable items (oldest first) and one pinned, the oldest of all.</summary>
    private async Task<(long Pinned, long[] Discardable)> SeedAsync()
    {
        var pinned = await _store.AddTextAsync("fixado");
        await _store.History.SetPinnedAsync(pinned, true);
        var ids = new long[4];
        // Each text is 400 copies of one letter, 'a' to 'd', so the four hashes differ.
        for (var i = 0; i < 4; i++) ids[i] = await _store.AddTextAsync(new string((char)('a' + i), 400));
        return (pinned, ids);
    }

    private async Task<long[]> LiveIds() => (await _store.History.QueryAsync(new ItemQuery())).Select(i => i.Id).Order().ToArray();

    [Fact]
    public async Task Max_items_discards_the_oldest_discardable_items_on_insert()
    {
        var (pinned, ids) = await SeedAsync();
        // With MaxItems 2, adding one more drops the three oldest discardable items. The pinned
        // item stays and does not count toward the cap.
        await _store.Settings.SaveAsync(new AppSettings { MaxItems = 2 });
        var newest = await _store.AddTextAsync("novo");

        Assert.Equal([pinned, ids[3], newest], await LiveIds());
    }

    [Fact]
    public async Task Old_items_go_after_the_configured_days()
    {
        var (pinned, _) = await SeedAsync();
        // The seeded items become ten days old, and only the new one is younger than the 5-day
        // limit.
        _store.Clock.Advance(TimeSpan.FromDays(10));
        var recent = await _store.AddTextAsync("recente");
        await _store.Settings.SaveAsync(new AppSettings { DeleteOldItems = true, DeleteAfterDays = 5 });
        // Removal by age happens in maintenance, not when the settings are saved.
        await _store.History.MaintenanceAsync(includeOrphanScan: false);

        Assert.Equal([pinned, recent], await LiveIds());
    }

    [Fact]
    public async Task Storage_limit_removes_oldest_until_under_the_limit()
    {
        var (pinned, ids) = await SeedAsync();
        // Test data stays far below 1 GB, so nothing goes until one item is made nearly that big.
        await _store.Settings.SaveAsync(new AppSettings { LimitStorage = true, StorageLimitGb = 1 });
        await _store.History.MaintenanceAsync(includeOrphanScan: false);
        Assert.Equal(5, (await LiveIds()).Length);

        var huge = await _store.AddTextAsync("enorme");
        await using (var conn = await _store.Factory.OpenAsync())
        {
            var cmd = conn.CreateCommand();
            // ids[0] is given a size of 1 GiB minus 1000 bytes, which pushes the total past the
            // limit. Removing the oldest discardable item, ids[0] itself, is enough to get back
            // under it.
            cmd.CommandText = "UPDATE ClipboardItems SET ContentSize = 1073741824 - 1000 WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", ids[0]);
            await cmd.ExecuteNonQueryAsync();
        }
        await _store.History.MaintenanceAsync(includeOrphanScan: false);

        Assert.Equal([pinned, ids[1], ids[2], ids[3], huge], await LiveIds());
    }

    [Fact]
    public async Task Trash_older_than_retention_is_purged_and_orphan_files_removed()
    {
        var (_, ids) = await SeedAsync();
        await _store.History.DeleteAsync(ids[0]);
        // Thirty-one days pass between the two deletions, so only ids[0] has been in trash long
        // enough to be purged.
        _store.Clock.Advance(TimeSpan.FromDays(31));
        await _store.History.DeleteAsync(ids[1]);
        // No item references this file, so the orphan scan is expected to remove it.
        _store.Images.Files["Images/orfa.png"] = [1];

        await _store.History.MaintenanceAsync(includeOrphanScan: true);

        Assert.Equal(ids[1], Assert.Single(await _store.History.QueryAsync(new ItemQuery { Scope = ItemScope.Trash })).Id);
        Assert.Empty(_store.Images.Files);
    }
}
