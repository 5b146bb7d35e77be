using ClipManager.App.ViewModels;
using ClipManager.App.Views;
using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;
using Microsoft.Extensions.Logging;

namespace ClipManager.App.Services;

/// <summary>
/// Abre visualizadores de item em janelas independentes (uma por item, sem duplicar a mesma janela).
/// </summary>
public sealed class PreviewService
{
    private readonly IClipboardHistoryService _history;
    private readonly IImageStorageService _images;
    private readonly ItemActions _actions;
    private readonly AppShell _shell;
    private readonly ILogger<PreviewService> _logger;
    private readonly Dictionary<long, System.Windows.Window> _open = new();

    public PreviewService(
        IClipboardHistoryService history,
        IImageStorageService images,
        ItemActions actions,
        AppShell shell,
        ILogger<PreviewService> logger)
    {
        _history = history;
        _images = images;
        _actions = actions;
        _shell = shell;
        _logger = logger;
    }

    public async Task OpenAsync(long id)
    {
        try
        {
            // Já aberto: traz para a frente em vez de abrir outra janela do mesmo item.
            if (_open.TryGetValue(id, out var existing))
            {
                if (existing.WindowState == System.Windows.WindowState.Minimized)
                {
                    existing.WindowState = System.Windows.WindowState.Normal;
                }

                existing.Activate();
                return;
            }

            var item = await _history.GetAsync(id);
            // A second open of the same item (a double click) may have shown its window during the
            // read; that window stays the only one.
            if (item is null || _open.ContainsKey(id))
            {
                return;
            }

            // Imagem e texto têm seus próprios visualizadores; os demais tipos não abrem nenhum.
            System.Windows.Window window;
            switch (item.Type)
            {
                // An image item without a stored path falls to the default case and opens nothing.
                case ClipboardItemType.Image when item.ImagePath is not null:
                    var image = await LoadBitmapAsync(item.ImagePath);
                    if (_open.ContainsKey(id))
                    {
                        return;
                    }
                    // Untitled images are titled by their last copy time.
                    var title = string.IsNullOrWhiteSpace(item.Title)
                        ? Formatters.DateTimeText(item.LastCopiedAt)
                        : item.Title;
                    window = new ImageViewerWindow(id, title, image, _actions);
                    break;
                case ClipboardItemType.Text:
                case ClipboardItemType.FileList:
                    window = new TextViewerWindow(item, _actions, _history);
                    break;
                default:
                    return;
            }

            // Fica sobre a janela principal se ela estiver visível.
            var main = _shell.MainWindow;
            // An owner is only set when the main window is visible; owning a hidden window would
            // tie the viewer to it.
            if (main is not null && main.IsVisible)
            {
                window.Owner = main;
            }

            _open[id] = window;
            // Removing on Closed frees the id so a later open creates a fresh window instead of
            // activating a closed one.
            window.Closed += (_, _) => _open.Remove(id);

            window.Show();
            window.Activate();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao abrir o visualizador do item {Id}", id);
            _actions.Notify("Não foi possível abrir o visualizador.");
        }
    }

    private async Task<System.Windows.Media.Imaging.BitmapSource> LoadBitmapAsync(string relativePath)
    {
        var bytes = await _images.ReadAsync(relativePath);
        return await Task.Run<System.Windows.Media.Imaging.BitmapSource>(() =>
        {
            using var stream = new System.IO.MemoryStream(bytes);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads all bytes during EndInit, so the stream can be disposed when the lambda
            // ends.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing lets the bitmap, built on a pool thread, be used by the UI thread.
            bitmap.Freeze();
            return bitmap;
        });
    }
}
