using ClipManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace ClipManager.Core.Services;

/// <summary>
/// Copia um item e, se houver janela de destino, funde a cópia com a
/// colagem automática (<see cref="IPasteService"/>), traduzindo o
/// resultado em um desfecho que a UI mostra ao usuário.
/// </summary>
public sealed class ClipboardPasteService : IClipboardPasteService
{
    private readonly IClipboardService _clipboard;
    private readonly IPasteService _paste;
    private readonly ILogger<ClipboardPasteService> _logger;

    public ClipboardPasteService(IClipboardService clipboard, IPasteService paste, ILogger<ClipboardPasteService> logger)
    {
        _clipboard = clipboard;
        _paste = paste;
        _logger = logger;
    }

    public async Task<PasteOutcome> CopyAndPasteAsync(long itemId, WindowHandle? target, CancellationToken ct = default)
    {
        // The item is always copied first, so every outcome except an exception leaves it on the
        // clipboard.
        await _clipboard.CopyToClipboardAsync(itemId, ct).ConfigureAwait(false);

        // Sem alvo válido: apenas copia.
        if (target is null)
        {
            return PasteOutcome.CopiedNoTarget;
        }

        var result = await _paste.PasteIntoWindowAsync(target.Value, ct).ConfigureAwait(false);
        if (result != PasteResult.Pasted)
        {
            _logger.LogInformation("Colagem automática não realizada: {Result}", result);
        }

        // Every non-pasted result still reports a copy; unknown results fall back to send failure.
        return result switch
        {
            PasteResult.Pasted => PasteOutcome.Pasted,
            PasteResult.TargetNotFound => PasteOutcome.CopiedNoTarget,
            PasteResult.TargetElevated => PasteOutcome.CopiedTargetElevated,
            PasteResult.FocusFailed => PasteOutcome.CopiedFocusFailed,
            _ => PasteOutcome.CopiedSendFailed
        };
    }
}
