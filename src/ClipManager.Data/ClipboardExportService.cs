/*
 * Writes the history item with the given id to a chosen path, throwing UserMessageException when
 * the item or its stored image is gone. Non-image items are written as UTF-8 text without a byte
 * order mark. Images are read back through the image storage service. They are then copied byte
 * for byte or re-encoded as JPEG, depending only on the target path's extension.
 */
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

namespace ClipManager.Data;

/// <summary>
/// Writes one history item to a file: text and file lists as UTF-8 text, images from the stored
/// PNG, re-encoded as JPEG when the path ends in .jpg or .jpeg.
/// </summary>
public sealed class ClipboardExportService : IClipboardExportService
{
    private readonly IClipboardRepository _repository;
    private readonly IImageStorageService _images;

    public ClipboardExportService(IClipboardRepository repository, IImageStorageService images)
    {
        this._repository = repository;
        this._images = images;
    }

    public async Task ExportAsync(long itemId, string path, CancellationToken ct = default)
    {
        var item = await this._repository.GetAsync(itemId, ct).ConfigureAwait(false)
                   ?? throw new UserMessageException("O item não existe mais no histórico.");

        if (item.Type != ClipboardItemType.Image)
        {
            // A null TextContent produces an empty file rather than an error.
            await File.WriteAllTextAsync(path, item.TextContent ?? "", new UTF8Encoding(false), ct).ConfigureAwait(false);
            return;
        }

        if (item.ImagePath is null)
        {
            throw new UserMessageException("A imagem deste item não está mais disponível.");
        }

        var png = await this._images.ReadAsync(item.ImagePath, ct).ConfigureAwait(false);
        var extension = Path.GetExtension(path);
        // The extension check ignores case, so photo.JPG is also re-encoded; any other extension,
        // .bmp included, receives the PNG bytes unchanged.
        var bytes = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? await Task.Run(() => ToJpeg(png), ct).ConfigureAwait(false)
            : png;
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
    }

    private static byte[] ToJpeg(byte[] png)
    {
        using var source = new MemoryStream(png);
        // OnLoad reads the whole image before the using block disposes the source stream; only the
        // first frame is kept, encoded at quality 90.
        var frame = BitmapDecoder.Create(source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
