namespace ClipManager.Core.Services;

/// <summary>
/// Abstraction over launching external programs, so callers stay testable
/// without touching the real shell.
/// </summary>
public interface IShellLauncher
{
    /// <summary>
    /// Tests can swap in a fake, so nothing launches.
    /// </summary>
    void OpenUrl(Uri uri);
    void ShowInFolder(string path);
}
