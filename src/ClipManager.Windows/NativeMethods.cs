/*
 * Declares the Win32 functions, constants and structures the Windows layer calls. They cover
 * clipboard listening and sequence numbers, global hotkeys, window focus and foreground events,
 * synthetic keyboard input, and process token queries for integrity level. Imports marked
 * SetLastError are the ones whose failure code can be read with Marshal.GetLastWin32Error; for the
 * others the last-error value is not captured.
 */
using System.Runtime.InteropServices;

namespace ClipManager.Windows;

internal static partial class NativeMethods
{
    /// <summary>
    /// Used as the parent to create a message-only window. Such a window is never shown and
    /// receives no broadcasts, but it can still take clipboard and hotkey messages.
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

    [LibraryImport("user32.dll")]
    public static partial uint GetClipboardSequenceNumber();

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterHotKey(nint hWnd, int id);

    // Janela de origem e foco (SourceAppResolver, WindowFocusService, PasteService).
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    /// <summary>
    /// Out-of-context hooks call the callback on the thread that installed the hook, so that thread
    /// must pump messages.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    /// <summary>
    /// Passed to ShowWindow to bring back a window that IsIconic reports as minimized.
    /// </summary>
    public const int SW_RESTORE = 9;

    /// <summary>
    /// SetWinEventHook takes the callback as a raw pointer. A delegate of this type must therefore
    /// be converted to a function pointer and kept referenced while the hook is installed, or the
    /// garbage collector may free it.
    /// </summary>
    public delegate void WinEventProc(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild,
        uint idEventThread, uint dwmsEventTime);

    [LibraryImport("user32.dll")]
    public static partial nint GetClipboardOwner();

    [LibraryImport("user32.dll")]
    public static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetForegroundWindow(nint hWnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ShowWindow(nint hWnd, int nCmdShow);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsIconic(nint hWnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWindow(nint hWnd);

    [LibraryImport("user32.dll")]
    public static partial uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// The length excludes the terminating null, so the buffer for GetWindowText needs length + 1
    /// chars, and nMaxCount counts that terminator. GetClassName follows the same nMaxCount rule.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    public static partial int GetWindowTextLength(nint hWnd);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowTextW")]
    public static unsafe partial int GetWindowText(nint hWnd, char* lpString, int nMaxCount);

    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")]
    public static unsafe partial int GetClassName(nint hWnd, char* lpClassName, int nMaxCount);

    [LibraryImport("user32.dll")]
    public static partial nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc,
        nint lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnhookWinEvent(nint hWinEventHook);

    // Colagem: Ctrl+V sintético com SendInput.
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const ushort VK_CONTROL = 0x11;
    public const ushort VK_V = 0x56;

    /// <summary>
    /// The type field selects the union member; INPUT_KEYBOARD means ki is the one read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// MOUSEINPUT is the largest member, so it sets the size SendInput checks through cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// Pressing Ctrl+V takes four entries: VK_CONTROL down, VK_V down, VK_V up with
        /// KEYEVENTF_KEYUP, then VK_CONTROL up.
        /// </summary>
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// cbSize must be the size of INPUT. The return value is the number of events inserted, so a
    /// count below cInputs means not all of them went in.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    public static partial uint SendInput(uint cInputs, [In] INPUT[] pInputs, int cbSize);

    // Nível de integridade (janela elevada não aceita entrada de um processo comum).
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint TOKEN_QUERY = 0x0008;
    public const int TokenIntegrityLevel = 25;

    /// <summary>
    /// Returns 0 on failure. A non-zero handle must be released with CloseHandle, as must the token
    /// handle from OpenProcessToken.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial nint OpenProcess(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwProcessId);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseHandle(nint hObject);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    /// <summary>
    /// Usually called twice: first with length 0 to learn returnLength, then with a buffer of that
    /// size.
    /// </summary>
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, nint tokenInformation,
        int tokenInformationLength, out int returnLength);

    /// <summary>
    /// Both return pointers into the SID: the first to a byte holding the sub-authority count, the
    /// second to one sub-authority. The last sub-authority holds the integrity level RID.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    public static partial nint GetSidSubAuthorityCount(nint pSid);

    [LibraryImport("advapi32.dll")]
    public static partial nint GetSidSubAuthority(nint pSid, uint nSubAuthority);
}
