using System.Diagnostics;
using System.Runtime.InteropServices;
using ClipManager.Core.Abstractions;

namespace ClipManager.Windows;

/// <summary>
/// Lembra a última janela de outro processo que esteve em primeiro plano: é nela que a colagem
/// automática entra quando o usuário escolhe um item nas janelas do app.
/// </summary>
public sealed class WindowFocusService : IWindowFocusService, IDisposable
{
    /// <summary>Classes of the taskbar and notification area, which take the foreground when the
    /// tray icon or a taskbar button is clicked; they are never a paste target.</summary>
    private static readonly string[] ShellTrayClasses =
        ["Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland"];

    private readonly uint _ownProcessId = (uint)Environment.ProcessId;
    /// <summary>Kept in a field so the garbage collector never frees the callback the hook calls.</summary>
    private readonly NativeMethods.WinEventProc _callback;
    private nint _hook;
    private nint _last;

    public WindowFocusService() => _callback = OnForegroundChanged;

    /// <summary>Chamado na thread da interface, que tem o laço de mensagens que o gancho exige.</summary>
    public void StartTracking()
    {
        if (_hook != 0)
        {
            return;
        }
        Remember(NativeMethods.GetForegroundWindow());
        _hook = NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND,
            0, Marshal.GetFunctionPointerForDelegate(_callback), 0, 0, NativeMethods.WINEVENT_OUTOFCONTEXT);
    }

    public WindowHandle? GetPasteTarget()
    {
        nint last = _last;
        return last != 0 && NativeMethods.IsWindow(last) ? new WindowHandle(last) : null;
    }

    public bool Activate(WindowHandle window)
    {
        nint hwnd = (nint)window.Value;
        if (NativeMethods.IsIconic(hwnd))
        {
            NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        }
        NativeMethods.SetForegroundWindow(hwnd);
        return NativeMethods.GetForegroundWindow() == hwnd;
    }

    public string DescribeProcess(WindowHandle window)
    {
        try
        {
            NativeMethods.GetWindowThreadProcessId((nint)window.Value, out uint pid);
            using Process process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception)
        {
            return "?";
        }
    }

    private void OnForegroundChanged(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
        => Remember(hwnd);

    private void Remember(nint hwnd)
    {
        if (hwnd == 0)
        {
            return;
        }
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid != _ownProcessId && !ShellTrayClasses.Contains(ClassNameOf(hwnd)))
        {
            _last = hwnd;
        }
    }

    private static unsafe string ClassNameOf(nint hwnd)
    {
        char* buffer = stackalloc char[256];
        int length = NativeMethods.GetClassName(hwnd, buffer, 256);
        return new string(buffer, 0, Math.Max(0, length));
    }

    public void Dispose()
    {
        if (_hook != 0)
        {
            NativeMethods.UnhookWinEvent(_hook);
            _hook = 0;
        }
    }
}
