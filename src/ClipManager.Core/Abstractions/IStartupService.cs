using ClipManager.Core.Models;

namespace ClipManager.Core.Abstractions;

/// <summary>
/// Windows startup registration (HKCU ...\Run\ClipManager). EnsureCurrentPath keeps
/// the registered path pointing at the current executable; the app calls it
/// at startup when the user has opted in (and also right after flipping the
/// setting, so fresh enables use the correct path).
/// </summary>
public interface IStartupService
{
    bool IsEnabled { get; }
    /// <summary>
    /// Null when no startup registration exists.
    /// </summary>
    StartupMode? CurrentMode { get; }

    void Enable(StartupMode mode);
    void Disable();
    /// <summary>
    /// Rewrites the registered path to the running executable; call it only when startup is
    /// enabled.
    /// </summary>
    void EnsureCurrentPath();
}
