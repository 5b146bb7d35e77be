using System.Security.Principal;

namespace ClipManager.App.Services;

/// <summary>
/// Uma instância por usuário: um mutex nomeado marca a primeira, e um evento nomeado deixa a
/// segunda acordá-la (ela mostra a janela principal) antes de sair.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal;
    private RegisteredWaitHandle? _listening;

    private SingleInstanceGuard(Mutex mutex, EventWaitHandle signal, bool isFirst)
    {
        _mutex = mutex;
        _signal = signal;
        IsFirstInstance = isFirst;
    }

    public bool IsFirstInstance { get; }

    public static SingleInstanceGuard Acquire()
    {
        var user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var mutex = new Mutex(initiallyOwned: true, $"Local\\ClipManager.Instance.{user}", out var createdNew);
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, $"Local\\ClipManager.Show.{user}");
        return new SingleInstanceGuard(mutex, signal, createdNew);
    }

    /// <summary>Acorda a primeira instância.</summary>
    public void SignalExisting() => _signal.Set();

    /// <summary>Chama <paramref name="onSignal"/> (numa thread do pool) a cada nova tentativa de abrir o app.</summary>
    public void StartListening(Action onSignal) =>
        _listening = ThreadPool.RegisterWaitForSingleObject(_signal, (_, _) => onSignal(), null, Timeout.Infinite, executeOnlyOnce: false);

    public void Dispose()
    {
        _listening?.Unregister(null);
        if (IsFirstInstance)
        {
            _mutex.ReleaseMutex();
        }
        _mutex.Dispose();
        _signal.Dispose();
    }
}
