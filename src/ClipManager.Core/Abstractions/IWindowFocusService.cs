/*
 * Tracks windows and supplies a nullable paste target; Activate reports success as a bool.
 */
namespace ClipManager.Core.Abstractions;

public interface IWindowFocusService
{
    void StartTracking();
    WindowHandle? GetPasteTarget();
    bool Activate(WindowHandle window);
    string DescribeProcess(WindowHandle window);
}
