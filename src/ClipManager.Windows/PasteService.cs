using System.Runtime.InteropServices;
using ClipManager.Core.Abstractions;

namespace ClipManager.Windows;

/// <summary>
/// Cola o conteúdo atual do clipboard numa janela: traz a janela ao foco e envia Ctrl+V.
/// </summary>
public sealed class PasteService : IPasteService
{
    /// <summary>Tempo para a janela ativada aceitar o teclado antes do Ctrl+V.</summary>
    private static readonly TimeSpan FocusDelay = TimeSpan.FromMilliseconds(60);

    private readonly IWindowFocusService _focus;

    public PasteService(IWindowFocusService focus) => _focus = focus;

    public async Task<PasteResult> PasteIntoWindowAsync(WindowHandle target, CancellationToken ct = default)
    {
        nint hwnd = (nint)target.Value;
        if (!NativeMethods.IsWindow(hwnd))
        {
            return PasteResult.TargetNotFound;
        }

        // Windows blocks input sent from a process into one at a higher integrity level (UIPI).
        if (IntegrityLevel.OfWindow(hwnd) > IntegrityLevel.OfProcess(Environment.ProcessId))
        {
            return PasteResult.TargetElevated;
        }

        if (!_focus.Activate(target))
        {
            return PasteResult.FocusFailed;
        }

        await Task.Delay(FocusDelay, ct).ConfigureAwait(false);

        NativeMethods.INPUT[] inputs =
        [
            Key(NativeMethods.VK_CONTROL, up: false),
            Key(NativeMethods.VK_V, up: false),
            Key(NativeMethods.VK_V, up: true),
            Key(NativeMethods.VK_CONTROL, up: true),
        ];
        uint sent = NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
        return sent == inputs.Length ? PasteResult.Pasted : PasteResult.SendFailed;
    }

    private static NativeMethods.INPUT Key(ushort virtualKey, bool up) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT { wVk = virtualKey, dwFlags = up ? NativeMethods.KEYEVENTF_KEYUP : 0 },
        },
    };
}

/// <summary>Mandatory integrity level (RID) of a process, from its token.</summary>
internal static class IntegrityLevel
{
    /// <summary>A process whose token cannot be read counts as the highest level (system).</summary>
    private const int Unreadable = 0x4000;

    public static int OfWindow(nint hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        return OfProcess((int)pid);
    }

    public static int OfProcess(int pid)
    {
        nint process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
        if (process == 0)
        {
            return Unreadable;
        }
        try
        {
            if (!NativeMethods.OpenProcessToken(process, NativeMethods.TOKEN_QUERY, out nint token))
            {
                return Unreadable;
            }
            try
            {
                NativeMethods.GetTokenInformation(token, NativeMethods.TokenIntegrityLevel, 0, 0, out int size);
                nint buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (!NativeMethods.GetTokenInformation(token, NativeMethods.TokenIntegrityLevel, buffer, size, out _))
                    {
                        return Unreadable;
                    }
                    // TOKEN_MANDATORY_LABEL starts with the SID pointer; the level is its last
                    // sub-authority.
                    nint sid = Marshal.ReadIntPtr(buffer);
                    int count = Marshal.ReadByte(NativeMethods.GetSidSubAuthorityCount(sid));
                    return Marshal.ReadInt32(NativeMethods.GetSidSubAuthority(sid, (uint)(count - 1)));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }
}
