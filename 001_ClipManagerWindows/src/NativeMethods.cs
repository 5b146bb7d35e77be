using System.Runtime.InteropServices;

namespace ClipManager.Windows;

internal static partial class NativeMethods
{
    /// <summary>
    /// -3 is the Win32 HWND_MESSAGE value used as a parent to create a message-only window.
    /// </summary>
    public static readonly nint HWND_MESSAGE = new(-3);

    public const int WM_CLIPBOARDUPDATE = 0x031D;

    // RegisterHotKey
    public const int WM_HOTKEY = 0x0312;
    public const uint MOD_NOREPEAT = 0x4000;

    // Erro Win32: hotkey já registrada por outro processo.
    public const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AddClipboardFormatListener(nint hwnd);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RemoveClipboardFormatListener(nint hwnd);

    /// <summary>
    /// There is no SetLastError because this function returns the counter directly, with no failure
    /// code to check.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial uint GetClipboardSequenceNumber();

    /// <summary>
    /// SetLastError is needed so that Marshal.GetLastWin32Error can return
    /// ERROR_HOTKEY_ALREADY_REGISTERED after a failure.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterHotKey(nint hWnd, int id);
}
