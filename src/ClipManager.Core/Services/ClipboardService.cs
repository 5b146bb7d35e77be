/*
 * Writes content back to the system clipboard through IClipboardWriter. Before each write it
 * registers the hash of exactly what will be written with the tracker, so the resulting change can
 * be recognised as the app's own. CopyToClipboardAsync loads a history item, builds a payload for
 * its type, writes it and then marks the item used. CopyImageAsync and CopyTextAsync write raw
 * content without touching the history.
 */
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

namespace ClipManager.Core.Services;

/// <summary>
/// Copia itens do histórico de volta para a área de transferência,
/// registrando previamente o hash esperado no <see cref="IInternalWriteTracker"/>
/// para que o monitor ignore a própria escrita.
/// </summary>
public sealed class ClipboardService : IClipboardService
{
    private readonly IClipboardHistoryService _history;
    private readonly IImageStorageService _images;
    private readonly IClipboardWriter _writer;
    private readonly IInternalWriteTracker _internalWrites;

    public ClipboardService(
        IClipboardHistoryService history,
        IImageStorageService images,
        IClipboardWriter writer,
        IInternalWriteTracker internalWrites)
    {
        _history = history;
        _images = images;
        _writer = writer;
        _internalWrites = internalWrites;
    }

    public async Task CopyImageAsync(byte[] png, CancellationToken ct = default)
    {
        // The expected hash is registered before the write starts, so it is already known when the
        // clipboard changes.
        _internalWrites.Expect(ContentHasher.HashBytes(png));
        await _writer.WriteAsync(new ClipboardPayload(ClipboardItemType.Image, null, png), ct).ConfigureAwait(false);
    }

    public async Task CopyTextAsync(string text, CancellationToken ct = default)
    {
        _internalWrites.Expect(ContentHasher.HashText(text));
        await _writer.WriteAsync(new ClipboardPayload(ClipboardItemType.Text, text, null), ct).ConfigureAwait(false);
    }

    public async Task CopyToClipboardAsync(long itemId, CancellationToken ct = default)
    {
        // A missing item throws here, before any expectation is registered or anything is written.
        var item = await _history.GetAsync(itemId, ct).ConfigureAwait(false)
                   ?? throw new InvalidOperationException($"Item {itemId} não encontrado.");

        ClipboardPayload payload;

        switch (item.Type)
        {
            case ClipboardItemType.Text:
                // Null text is written as an empty string, while the stored ContentHash, not a
                // recomputed one, is registered.
                payload = new ClipboardPayload(item.Type, item.TextContent ?? "", null);
                _internalWrites.Expect(item.ContentHash);
                break;

            case ClipboardItemType.FileList:
                // Recopia SOMENTE o que ainda existe.
                var existing = FileListFormat.Split(item.TextContent)
                    .Where(p => File.Exists(p) || Directory.Exists(p))
                    .ToList();
                if (existing.Count == 0)
                {
                    // When no path remains, nothing is written and the item is not marked used.
                    throw new UserMessageException(
                        "Os arquivos desta lista não existem mais no computador.");
                }

                payload = new ClipboardPayload(item.Type, FileListFormat.Join(existing), null);
                // The hash of the list actually written is expected, so a filtered list is still
                // recognised as the app's own write.
                _internalWrites.Expect(ContentHasher.HashText(payload.Text!));
                break;

            // Image items with no ImagePath fall through to the default case and throw
            // NotSupportedException.
            case ClipboardItemType.Image when item.ImagePath is not null:
                {
                    var png = await _images.ReadAsync(item.ImagePath, ct).ConfigureAwait(false);
                    payload = new ClipboardPayload(item.Type, null, png);
                    _internalWrites.Expect(item.ContentHash);
                    break;
                }

            default:
                throw new NotSupportedException($"Tipo {item.Type} não suportado para restauração.");
        }

        await _writer.WriteAsync(payload, ct).ConfigureAwait(false);
        // The item is marked used only after the write succeeds, so a throwing write records no
        // use.
        await _history.MarkUsedAsync(itemId, ct).ConfigureAwait(false);
    }
}
