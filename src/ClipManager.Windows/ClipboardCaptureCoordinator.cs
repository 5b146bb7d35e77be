using System.Threading.Channels;
using ClipManager.Core.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ClipManager.Windows;

/// <summary>
/// Liga a captura: cada aviso do monitor vira uma leitura do clipboard entregue ao serviço de
/// captura, uma de cada vez e fora da thread do clipboard (o leitor faz marshal para ela, então
/// esperar lá travaria).
/// </summary>
public sealed class ClipboardCaptureCoordinator : IHostedService
{
    private readonly IClipboardMonitor _monitor;
    private readonly IClipboardReader _reader;
    private readonly IClipboardCaptureService _capture;
    private readonly ILogger<ClipboardCaptureCoordinator> _logger;

    /// <summary>
    /// One pending signal is enough: a read always sees the clipboard as it is now, so signals that
    /// arrive while one waits are dropped.
    /// </summary>
    private readonly Channel<bool> _signals = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });

    private readonly CancellationTokenSource _stopping = new();
    private Task _loop = Task.CompletedTask;
    private long _lastSequence = -1;

    public ClipboardCaptureCoordinator(IClipboardMonitor monitor, IClipboardReader reader,
        IClipboardCaptureService capture, ILogger<ClipboardCaptureCoordinator> logger)
    {
        _monitor = monitor;
        _reader = reader;
        _capture = capture;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _loop = Task.Run(() => RunAsync(_stopping.Token));
        _monitor.ClipboardChanged += OnClipboardChanged;
        _monitor.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _monitor.ClipboardChanged -= OnClipboardChanged;
        _signals.Writer.TryComplete();
        _stopping.Cancel();
        try
        {
            await _loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Runs on the clipboard thread: only queues, never waits.</summary>
    private void OnClipboardChanged(object? sender, EventArgs e) => _signals.Writer.TryWrite(true);

    private async Task RunAsync(CancellationToken ct)
    {
        await foreach (var _ in _signals.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                var snapshot = await _reader.ReadAsync(ct).ConfigureAwait(false);
                // The same clipboard state can be signalled more than once; it is captured once.
                if (snapshot is null || snapshot.SequenceNumber == _lastSequence)
                {
                    continue;
                }
                _lastSequence = snapshot.SequenceNumber;
                var outcome = await _capture.HandleAsync(snapshot, ct).ConfigureAwait(false);
                _logger.LogInformation("Captura: {Outcome} ({Type}, {Process})", outcome, snapshot.Type, snapshot.Source.ProcessName);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Falha ao capturar o conteúdo do clipboard");
            }
        }
    }
}
