using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

/// <summary>
/// Typed access to every persisted setting. Queries are synchronous so the
/// UI thread can query settings (quick popup preferences, quick paste eligibility)
/// without result flicker. Raises Changed on the UI thread after a successful save.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Readable synchronously from the UI thread; holds the last saved settings.
    /// </summary>
    AppSettings Current { get; }
    event EventHandler? Changed;
    /// <summary>
    /// Load settings before Current is read, so Current holds stored values.
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);
    Task SaveAsync(AppSettings settings, CancellationToken ct = default);
}
