/*
 * Creates a message-only window on the shared clipboard thread, registers it as a clipboard format
 * listener and raises ClipboardChanged for every WM_CLIPBOARDUPDATE it receives. Start and Dispose
 * both marshal their work onto that thread, so the window, the listener and the hook are created
 * and torn down where the window lives. Subscribers are called on that thread too.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using ClipManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace ClipManager.Windows;

/// <summary>
/// Escuta WM_CLIPBOARDUPDATE numa janela de mensagens criada sob a thread dedicada do clipboard.
/// A thread que registra o listener é a mesma dona da janela — requisito do Windows.
/// </summary>
public sealed class ClipboardMonitorService : IClipboardMonitor, IDisposable
{
    private readonly ClipboardThread _thread;
    private readonly ILogger<ClipboardMonitorService> _logger;
    private HwndSource? _source;
    private bool _disposed;

    public ClipboardMonitorService(ClipboardThread thread, ILogger<ClipboardMonitorService> logger)
    {
        _thread = thread;
        _logger = logger;
    }

    public event EventHandler? ClipboardChanged;

    public void Start()
    {
        // Blocks the caller until the window exists. Calling Start from the clipboard thread
        // itself would make it wait on its own queue.
        _thread.InvokeAsync(() =>
        {
            HwndSourceParameters parameters = new("ClipManager.ClipboardMonitor")
            {
                ParentWindow = NativeMethods.HWND_MESSAGE,
                Width = 0,
                Height = 0,
                WindowStyle = 0
            };

            _source = new HwndSource(parameters);
            _source.AddHook(WndProc);

            // A failed registration is only logged. Start still returns normally and the event
            // simply never fires.
            if (!NativeMethods.AddClipboardFormatListener(_source.Handle))
            {
                _logger.LogError("AddClipboardFormatListener falhou (erro Win32 {Error})",
                    Marshal.GetLastWin32Error());
            }

            return true;
        }).GetAwaiter().GetResult();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            try
            {
                // Handler exceptions are logged so they do not escape into the clipboard thread's
                // message loop.
                ClipboardChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro em handler de ClipboardChanged");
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

        // Set before the cleanup so a second call returns at once, even if the first one failed or
        // timed out.
        _disposed = true;

        try
        {
            _thread.InvokeAsync(() =>
            {
                if (_source is not null)
                {
                    NativeMethods.RemoveClipboardFormatListener(_source.Handle);
                    _source.RemoveHook(WndProc);
                    _source.Dispose();
                    _source = null;
                }

                return true;
            }).Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao liberar o listener do clipboard");
        }
    }
}
