/*
 * Registers up to two global hotkeys, the quick popup and open-main, with RegisterHotKey on a
 * hidden message-only window, and raises an event when either fires. Both go through one
 * Slot-based path: it validates the gesture, creates the window on first use, drops the slot's
 * current registration and tries the new one, restoring the old gesture if the new one fails. The
 * window is created on the thread of the first Register call, so WM_HOTKEY arrives through that
 * thread's message loop.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.Windows;

/// <summary>
/// Hotkeys globais com RegisterHotKey pura, sem biblioteca terceira.
/// </summary>
public sealed class HotkeyService : IHotkeyService, IDisposable
{
    /// <summary>
    /// Each slot has its own id. WndProc uses the ids to tell which hotkey fired and to ignore any
    /// others.
    /// </summary>
    private const int QuickPopupId = 0x434D;
    private const int OpenMainId = 0x434E;

    private ILogger<HotkeyService> _logger;
    private HwndSource? _source;
    private bool _disposed;
    private readonly Slot _popup, _main;

    public HotkeyService(ILogger<HotkeyService> logger)
    {
        _logger = logger;
        _popup = new Slot(QuickPopupId);
        _main = new Slot(OpenMainId);
    }

    public HotkeyGesture? Current => _popup.Current;

    public HotkeyGesture? CurrentOpenMain => _main.Current;

    public event EventHandler? QuickPopupPressed;

    public event EventHandler? OpenMainPressed;

    public HotkeyRegistrationResult Register(HotkeyGesture gesture)
    {
        return Register(_popup, gesture);
    }

    public HotkeyRegistrationResult RegisterOpenMain(HotkeyGesture gesture)
    {
        return Register(_main, gesture);
    }

    public void Unregister()
    {
        Unregister(_popup);
    }

    public void UnregisterOpenMain()
    {
        Unregister(_main);
    }

    // --- Implementação compartilhada pelos dois atalhos ---

    private HotkeyRegistrationResult Register(Slot slot, HotkeyGesture gesture)
    {
        if (_disposed)
        {
            return HotkeyRegistrationResult.Fail("Serviço encerrado.");
        }

        if (!gesture.IsValid(out string error))
        {
            return HotkeyRegistrationResult.Fail(error);
        }

        EnsureWindow();

        HotkeyGesture? previous = slot.Current;
        // The old registration is dropped first so the slot's id is free for the new attempt.
        UnregisterNative(slot);

        if (TryRegisterNative(slot, gesture, out error))
        {
            slot.Current = gesture;
            _logger.LogInformation("Atalho global registrado: {Gesture}", gesture.DisplayText);
            return HotkeyRegistrationResult.Ok;
        }

        // Example: with Ctrl+Shift+V active, asking for a gesture another program owns yields the
        // already-in-use message. Ctrl+Shift+V is then registered again and stays Current, and
        // Fail is returned. If that restore also fails, Current becomes null.
        _logger.LogWarning("Falha ao registrar o atalho {Gesture}: {Error}", gesture.DisplayText, error);

        // Tenta restaurar o anterior para o atalho continuar funcionando.
        if (previous is { } old && TryRegisterNative(slot, old, out _))
        {
            slot.Current = old;
        }
        else
        {
            slot.Current = null;
        }

        return HotkeyRegistrationResult.Fail(error);
    }

    private void Unregister(Slot slot)
    {
        UnregisterNative(slot);
        slot.Current = null;
    }

    private bool TryRegisterNative(Slot slot, HotkeyGesture gesture, out string? error)
    {
        // MOD_NOREPEAT is added to the gesture's modifiers so holding the keys does not fire
        // repeated WM_HOTKEY messages.
        uint modifiers = (uint)gesture.Modifiers | NativeMethods.MOD_NOREPEAT;
        if (NativeMethods.RegisterHotKey(_source!.Handle, slot.Id, modifiers, gesture.VirtualKey))
        {
            slot.Registered = true;
            error = null;
            return true;
        }

        // This is valid because RegisterHotKey is imported with SetLastError.
        // ERROR_HOTKEY_ALREADY_REGISTERED gets its own message; any other code is reported with
        // its number.
        int code = Marshal.GetLastWin32Error();
        error = code == NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED
            ? $"O atalho {gesture.DisplayText} já está em uso por outro programa."
            : $"Não foi possível registrar o atalho {gesture.DisplayText} (erro Win32 {code}).";
        return false;
    }

    private void UnregisterNative(Slot slot)
    {
        // The native call is skipped when nothing is registered or no window exists, but the flag
        // is cleared either way.
        if (slot.Registered && _source is not null)
        {
            NativeMethods.UnregisterHotKey(_source.Handle, slot.Id);
        }

        slot.Registered = false;
    }

    private void EnsureWindow()
    {
        if (_source is not null)
        {
            return;
        }

        HwndSourceParameters parameters = new("ClipManager.Hotkeys")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };

        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (id is QuickPopupId or OpenMainId)
            {
                // Handled is set only for this service's ids. Handler exceptions are logged
                // instead of reaching the message loop.
                handled = true;
                try
                {
                    if (id == QuickPopupId)
                    {
                        QuickPopupPressed?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        OpenMainPressed?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Erro ao tratar o atalho global");
                }
            }
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so any later Register returns Fail instead of recreating the window.
        _disposed = true;
        UnregisterNative(_popup);
        UnregisterNative(_main);

        if (_source is not null)
        {
            _source.RemoveHook(WndProc);
            _source.Dispose();
            _source = null;
        }
    }

    /// <summary>Estado de registro de um atalho.</summary>
    private sealed class Slot
    {
        /// <summary>
        /// Registered tracks the live native registration separately from Current, so
        /// UnregisterNative only calls the API for an id that is actually held.
        /// </summary>
        public Slot(int id) => Id = id;

        public int Id { get; }

        public bool Registered { get; set; }

        public HotkeyGesture? Current { get; set; }
    }
}
