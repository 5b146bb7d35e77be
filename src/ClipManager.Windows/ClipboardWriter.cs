/*
 * Places a payload on the clipboard from the dedicated clipboard thread, with the same
 * transient-error retry the reader uses. WriteOnce builds one DataObject for text, a file list or
 * a PNG image. Every DataObject it puts on the clipboard carries the InternalWrite marker, so
 * ClipboardReader reports the resulting change as an own write. Any other type, or an image
 * without PNG bytes, throws NotSupportedException, which is not retried.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using ClipManager.Core.Services;

namespace ClipManager.Windows;

public sealed class ClipboardWriter : IClipboardWriter
{
    private readonly ClipboardThread _thread;

    public ClipboardWriter(ClipboardThread thread)
    {
        _thread = thread;
    }

    public Task WriteAsync(ClipboardPayload payload, CancellationToken ct = default)
    {
        return ClipboardRetry.ExecuteAsync(
            c => _thread.InvokeAsync(() => { WriteOnce(payload); return true; }, c),
            ClipboardFormats.IsTransient, ct: ct);
    }

    private static void WriteOnce(ClipboardPayload payload)
    {
        DataObject dataObject = new();

        switch (payload.Type)
        {
            case ClipboardItemType.Text:
                dataObject.SetText(payload.Text ?? string.Empty, TextDataFormat.UnicodeText);
                break;

            case ClipboardItemType.FileList:
                var paths = new StringCollection();
                foreach (string path in FileListFormat.Split(payload.Text))
                {
                    paths.Add(path);
                }

                dataObject.SetFileDropList(paths);
                break;

            case ClipboardItemType.Image when payload.ImagePng is { } png:
                using (MemoryStream stream = new(png))
                {
                    BitmapImage image = new();
                    image.BeginInit();
                    // OnLoad decodes the whole stream inside EndInit, so the image stays valid
                    // after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    dataObject.SetImage(image);
                }
                break;

            default:
                throw new NotSupportedException($"Tipo {payload.Type} não suportado.");
        }

        dataObject.SetData(ClipboardFormats.InternalWrite, "1");
        // copy: true keeps the data on the clipboard after this process exits.
        Clipboard.SetDataObject(dataObject, copy: true);
    }
}
