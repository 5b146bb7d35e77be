/*
 * Builds an isolated data stack per test. It shares one manual clock, one in-memory image storage
 * and one settings service across every repository and service, so a clock advance or a settings
 * save is seen everywhere at once. Tests reach all parts through its properties. Dispose clears
 * the SQLite connection pool before deleting the folder, so pooled connections no longer hold the
 * database file open.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using ClipManager.Data;
using Microsoft.Extensions.Logging.Abstractions;

namespace ClipManager.Tests.Data;

/// <summary>
/// A migrated SQLite database in a temporary AppPaths root, with the repositories and Core
/// services joined as App.BuildHost joins them.
/// </summary>
public sealed class TestStore : IDisposable
{
    public TestStore()
    {
        // A new GUID folder per instance keeps tests from sharing a database.
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "clipmanager-tests", Guid.NewGuid().ToString("N")));
        Factory = new SqliteConnectionFactory(Paths);
        // Migration is waited on synchronously because a constructor cannot await. Every test then
        // starts on the current schema.
        new DatabaseMigrator(Paths, Factory, NullLogger<DatabaseMigrator>.Instance).MigrateAsync().GetAwaiter().GetResult();
        Items = new ClipboardRepository(Factory);
        SettingsRepository = new SettingsRepository(Factory);
        Settings = new SettingsService(SettingsRepository, NullLogger<SettingsService>.Instance);
        // Clock, Images, CaptureState and InternalWrites come from property initializers, which
        // run before this body, so they are ready to pass in. History must exist before
        // Categories, Notes and Capture, which all take it.
        History = new ClipboardHistoryService(Items, Images, Settings, NullLogger<ClipboardHistoryService>.Instance, Clock);
        Categories = new CategoryService(new CategoryRepository(Factory), History, Clock);
        Notes = new NoteService(new NoteRepository(Factory), History, Images, NullLogger<NoteService>.Instance, Clock);
        Capture = new ClipboardCaptureService(CaptureState, InternalWrites, Settings, History, Images);
    }

    public AppPaths Paths { get; }
    public SqliteConnectionFactory Factory { get; }
    public ManualClock Clock { get; } = new();
    public MemoryImageStorage Images { get; } = new();
    public ClipboardRepository Items { get; }
    public SettingsRepository SettingsRepository { get; }
    public SettingsService Settings { get; }
    public ClipboardHistoryService History { get; }
    public CategoryService Categories { get; }
    public NoteService Notes { get; }
    public CaptureState CaptureState { get; } = new();
    public InternalWriteTracker InternalWrites { get; } = new();
    public ClipboardCaptureService Capture { get; }

    /// <summary>
    /// A text snapshot as if copied from Notepad. Tests change the type, image bytes or flags with
    /// a 'with' expression.
    /// </summary>
    public static ClipboardSnapshot Text(string text, string process = "notepad.exe") =>
        new(ClipboardItemType.Text, 1, text, null, 0, 0, new SourceInfo("Bloco de Notas", process, "C:\\Windows\\" + process, "doc.txt"), false, false);

    /// <summary>Captures a text and moves the clock on, so each item has its own time.</summary>
    public async Task<long> AddTextAsync(string text)
    {
        // Fails the test if the text was not newly added, for example when it repeats an earlier
        // one.
        Assert.Equal(CaptureOutcome.Added, await Capture.HandleAsync(Text(text)));
        // Moving the clock one minute after each add gives items distinct times, which the
        // ordering and age tests rely on.
        Clock.Advance(TimeSpan.FromMinutes(1));
        // The Id is looked up by content hash, which is why this helper cannot be used for
        // duplicate texts.
        return (await Items.FindByHashAsync(ContentHasher.HashText(text)))!.Id;
    }

    public void Dispose()
    {
        Factory.ClearPool();
        Directory.Delete(Paths.Root, recursive: true);
    }
}

public sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// A fixed start time makes every run see the same timestamps.
    /// </summary>
    private DateTimeOffset _now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => _now;

    public void Advance(TimeSpan by) => _now += by;
}

/// <summary>Image storage in memory: WPF imaging, which the real one needs, does not run here.</summary>
public sealed class MemoryImageStorage : IImageStorageService
{
    public Dictionary<string, byte[]> Files { get; } = [];

    public Task<StoredImage> SaveAsync(byte[] png, CancellationToken ct = default)
    {
        // Each save gets a new GUID name, so saving equal bytes twice yields separate entries. The
        // image and thumbnail keys share the name and hold the same bytes.
        var name = Guid.NewGuid().ToString("N") + ".png";
        Files["Images/" + name] = png;
        Files["Thumbs/" + name] = png;
        // The size reported is png.Length, which becomes the item's ContentSize.
        return Task.FromResult(new StoredImage("Images/" + name, "Thumbs/" + name, 2, 1, png.Length));
    }

    public Task<byte[]> ReadAsync(string relativePath, CancellationToken ct = default) => Task.FromResult(Files[relativePath]);

    public Task DeleteAsync(string imagePath, string thumbnailPath)
    {
        Files.Remove(imagePath);
        // A null thumbnail path becomes an empty key, because Dictionary.Remove throws on null.
        Files.Remove(thumbnailPath ?? "");
        return Task.CompletedTask;
    }

    public string ResolvePath(string relativePath) => relativePath;

    public Task<bool> MakeOpaqueIfTransparentAsync(string imagePath, string thumbnailPath, CancellationToken ct = default) => Task.FromResult(false);

    public Task<int> CleanupOrphansAsync(IReadOnlySet<string> referencedRelativePaths, CancellationToken ct = default)
    {
        // The keys are copied with ToList first, because the dictionary cannot be changed while
        // its keys are being enumerated.
        var orphans = Files.Keys.Where(k => !referencedRelativePaths.Contains(k)).ToList();
        orphans.ForEach(k => Files.Remove(k));
        return Task.FromResult(orphans.Count);
    }

    /// <summary>
    /// The sum is taken in long so that large totals cannot overflow int.
    /// </summary>
    public long GetUsedBytes() => Files.Values.Sum(f => (long)f.Length);
}
