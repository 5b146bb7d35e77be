/*
 * Reads the clipboard on the dedicated clipboard thread and turns it into a ClipboardSnapshot,
 * retrying when the read hits a transient ExternalException. ReadOnce classifies the content by
 * priority: owner exclusion, the app's own-write marker, file list, Unicode text, then bitmap,
 * which is alpha-fixed and encoded to PNG. Excluded and own-write results carry no content but
 * keep the sequence number and source app. Null means nothing usable was found.
 */
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;
using Microsoft.Extensions.Logging;

namespace ClipManager.Windows;

public sealed class ClipboardReader : IClipboardReader
{
    private readonly ClipboardThread _thread;
    private readonly ISourceAppResolver _sourceResolver;
    private readonly ILogger<ClipboardReader> _logger;

    public ClipboardReader(ClipboardThread thread, ISourceAppResolver sourceResolver,
        ILogger<ClipboardReader> logger)
    {
        _thread = thread;
        _sourceResolver = sourceResolver;
        _logger = logger;
    }

    public Task<ClipboardSnapshot?> ReadAsync(CancellationToken ct = default)
    {
        // Each retry dispatches ReadOnce again, so every attempt reads a fresh clipboard state.
        return ClipboardRetry.ExecuteAsync(
            c => _thread.InvokeAsync(ReadOnce, c),
            ClipboardFormats.IsTransient, ct: ct);
    }

    private ClipboardSnapshot? ReadOnce()
    {
        uint sequence = NativeMethods.GetClipboardSequenceNumber();

        IDataObject? dataObject = Clipboard.GetDataObject();
        if (dataObject is null)
        {
            return null;
        }

        // Resolved before classification, so excluded and own-write snapshots also carry the
        // source.
        SourceInfo source = _sourceResolver.Resolve();

        // Gerenciadores de senha e apps sensíveis marcam o conteúdo para ser ignorado.
        if (IsExcludedByOwner(dataObject))
        {
            // Checked ahead of the own-write marker, so content that carries both is reported as
            // excluded.
            return new ClipboardSnapshot(ClipboardItemType.Unknown, sequence, null, null, 0, 0, source,
                IsOwnWrite: false, IsExcludedByOwner: true);
        }

        // Nossa própria escrita não entra no histórico como item novo.
        if (dataObject.GetDataPresent(ClipboardFormats.InternalWrite))
        {
            return new ClipboardSnapshot(ClipboardItemType.Unknown, sequence, null, null, 0, 0, source,
                IsOwnWrite: true, IsExcludedByOwner: false);
        }

        // Arquivos antes de texto: copiar arquivo também traz o nome como CF_UNICODETEXT.
        if (dataObject.GetDataPresent(DataFormats.FileDrop, autoConvert: true)
            && dataObject.GetData(DataFormats.FileDrop, autoConvert: true) is string[] files
            && files.Length > 0)
        {
            // Join packs the paths into the text field, and ClipboardWriter unpacks them with
            // FileListFormat.Split. An empty path array falls through to the text check.
            return new ClipboardSnapshot(ClipboardItemType.FileList, sequence,
                FileListFormat.Join(files), null, 0, 0, source, false, false);
        }

        if (dataObject.GetDataPresent(DataFormats.UnicodeText, autoConvert: true)
            && dataObject.GetData(DataFormats.UnicodeText, autoConvert: true) is string text
            && text.Length > 0)
        {
            // An empty string counts as no text and falls through to the bitmap check.
            return new ClipboardSnapshot(ClipboardItemType.Text, sequence, text, null, 0, 0, source, false, false);
        }

        if (dataObject.GetDataPresent(DataFormats.Bitmap, autoConvert: true))
        {
            try
            {
                // The image is fetched with Clipboard.GetImage rather than from dataObject. The
                // catch filter lets ExternalException reach the retry, while any other conversion
                // failure skips the item.
                var image = Clipboard.GetImage();
                if (image is null)
                {
                    return null;
                }

                image = ClipboardImageFixer.Normalize(image);
                byte[] png = Encode(image);
                return new ClipboardSnapshot(ClipboardItemType.Image, sequence, null, png,
                    image.PixelWidth, image.PixelHeight, source, false, false);
            }
            catch (Exception ex) when (ex is not System.Runtime.InteropServices.ExternalException)
            {
                _logger.LogWarning(ex, "Imagem do clipboard não pôde ser convertida; item ignorado");
                return null;
            }
        }

        return null;
    }

    private static bool IsExcludedByOwner(IDataObject data)
    {
        try
        {
            if (data.GetDataPresent(ClipboardFormats.ExcludeFromMonitoring))
            {
                return true;
            }

            // CanIncludeInClipboardHistory = 0 também indica que o app não quer histórico.
            if (data.GetDataPresent(ClipboardFormats.CanIncludeInHistory)
                && data.GetData(ClipboardFormats.CanIncludeInHistory) is MemoryStream stream
                && stream.Length >= 4)
            {
                Span<byte> buf = stackalloc byte[4];
                // The stream may not start at position 0, so it is rewound before the first four
                // bytes are read as an Int32. A value of 0 excludes the content; any other value,
                // such as 1, does not.
                stream.Position = 0;
                stream.ReadExactly(buf);
                return BitConverter.ToInt32(buf) == 0;
            }
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard contention is rethrown so ReadAsync can retry. Any other failure is
            // treated as if no marker were present.
            throw;
        }
        catch
        {
            // Formatos custom podem não desserializar; seguir como se não existissem.
        }

        return false;
    }

    private static byte[] Encode(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
