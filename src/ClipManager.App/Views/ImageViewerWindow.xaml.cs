/*
 * Shows one clipboard image either fitted to the window or scaled by a zoom factor, and hands copy
 * and save to the given item actions. Every view change goes through ApplyZoom, which keeps _zoom,
 * the image stretch, the scroll bars and the info line in step. Messages from the actions'
 * Notified event appear in the status line until a timer clears them after three seconds. The
 * subscription is dropped when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ClipManager.App.Services;

namespace ClipManager.App.Views;

/// <summary>Visualizador de imagem: ajustar à janela ou zoom (100% e passos), copiar e salvar.</summary>
public partial class ImageViewerWindow : Window
{
    private readonly long _id;
    private readonly BitmapSource _image;
    private readonly ItemActions _actions;
    /// <summary>
    /// There is one timer per window. Restarting it on each message gives every message its full
    /// three seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>Null while the image is fitted to the window.</summary>
    private double? _zoom;

    public ImageViewerWindow(long id, string title, BitmapSource image, ItemActions actions)
    {
        _id = id;
        _image = image;
        _actions = actions;
        InitializeComponent();
        Title = title + " — Imagem";
        Picture.Source = image;

        _statusTimer.Tick += (_, _) => { StatusText.Text = ""; _statusTimer.Stop(); };
        _actions.Notified += OnNotified;
        // Unsubscribing here stops the actions object from holding and updating a closed window.
        Closed += (_, _) => { _actions.Notified -= OnNotified; _statusTimer.Stop(); };
        PreviewMouseWheel += OnWheel;
        ApplyZoom(null);
    }

    /// <summary>
    /// BeginInvoke runs the update on this window's dispatcher, so the event may be raised from any
    /// thread.
    /// </summary>
    private void OnNotified(string message) => Dispatcher.BeginInvoke(() =>
    {
        StatusText.Text = message;
        _statusTimer.Stop();
        _statusTimer.Start();
    });

    /// <summary>Null fits the image inside the window (never enlarged); a number is a pixel scale.</summary>
    private void ApplyZoom(double? zoom)
    {
        // Zoom is held between 10% and 800%. For example, 8 × 1.25 = 10 stays at 8.
        _zoom = zoom is { } z ? Math.Clamp(z, 0.1, 8) : null;
        var fit = _zoom is null;
        Picture.Stretch = fit ? Stretch.Uniform : Stretch.None;
        Picture.StretchDirection = StretchDirection.DownOnly;
        // Scaling through LayoutTransform lets the scroll viewer see the enlarged size, so its
        // scroll bars can appear.
        Picture.LayoutTransform = fit ? Transform.Identity : new ScaleTransform(_zoom!.Value, _zoom.Value);
        Scroller.HorizontalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        Scroller.VerticalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        InfoText.Text = $"{_image.PixelWidth} × {_image.PixelHeight} px · " + (fit ? "ajustada à janela" : $"{_zoom:P0}");
    }

    private void OnFit(object sender, RoutedEventArgs e) => ApplyZoom(null);
    private void OnActualSize(object sender, RoutedEventArgs e) => ApplyZoom(1);
    /// <summary>
    /// From the fitted view the steps start at 100%, so zooming in gives 1.25 and zooming out gives
    /// 0.8.
    /// </summary>
    private void OnZoomIn(object sender, RoutedEventArgs e) => ApplyZoom((_zoom ?? 1) * 1.25);
    private void OnZoomOut(object sender, RoutedEventArgs e) => ApplyZoom((_zoom ?? 1) / 1.25);

    private void OnCopy(object sender, RoutedEventArgs e) => _ = _actions.CopyImageAsync(_image);

    private void OnSave(object sender, RoutedEventArgs e) => _ = _actions.SaveImageAsync(_id, _image);

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        ApplyZoom((_zoom ?? 1) * (e.Delta > 0 ? 1.25 : 0.8));
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
