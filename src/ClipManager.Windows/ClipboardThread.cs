using System.Windows.Threading;

namespace ClipManager.Windows;

/// <summary>
/// Thread STA dedicada que hospeda a janela de mensagens do clipboard e todo acesso a ele.
/// O clipboard do Windows é serializado: leituras fora dessa thread criam erros espúrios.
/// </summary>
public sealed class ClipboardThread : IDisposable
{
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _started = new(false);
    private Dispatcher? _dispatcher;

    public ClipboardThread()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "ClipManager.Clipboard"
        };
        // The clipboard and WPF's HwndSource require an STA thread, and this has to be set before
        // Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // The constructor waits until Run has captured the dispatcher, so InvokeAsync never sees
        // it null.
        _started.Wait();
    }

    private void Run()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _started.Set();
        Dispatcher.Run();
    }

    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken ct = default)
    {
        return _dispatcher!.InvokeAsync(func, DispatcherPriority.Normal, ct).Task;
    }

    public void Dispose()
    {
        Dispatcher? dispatcher = _dispatcher;
        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
        {
            // Shutdown is queued behind work already pending at the same priority. It does not
            // wait for the thread to finish.
            dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        _started.Dispose();
    }
}
