/*
 * Hosts a borderless quick-pick list bound to its view model. ShowPopup marks the model open,
 * shows and activates the window near the mouse, and focuses the search box; HidePopup clears the
 * flag and hides the window. Closing and losing focus both become hiding, so the same window is
 * reused until CloseForExit sets _exiting and lets the close go through. Arrow keys, Enter, Escape
 * and Delete are handled here and passed on to the view model.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ClipManager.App.ViewModels;

namespace ClipManager.App.Views;

/// <summary>
/// Popup rápido: sem borda, sempre no topo, aberto junto ao cursor e escondido ao perder o foco.
/// Fechar só esconde; <see cref="CloseForExit"/> fecha de verdade ao sair do app.
/// </summary>
public partial class QuickPopupWindow : Window
{
    private readonly QuickPopupViewModel _viewModel;
    /// <summary>
    /// Set only by CloseForExit. While it is false, OnClosing cancels every close.
    /// </summary>
    private bool _exiting;

    public QuickPopupWindow(QuickPopupViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>Registro de diagnóstico do controlador.</summary>
    public Action<string>? Trace { get; set; }

    public void ShowPopup()
    {
        _viewModel.IsOpen = true;
        Show();
        // Placement comes after Show so the window has a measured size and a monitor DPI to clamp
        // against.
        PlaceNearCursor();
        Activate();
        SearchBox.Focus();
        Trace?.Invoke("Quick Popup aberto");
    }

    public void HidePopup()
    {
        _viewModel.IsOpen = false;
        Hide();
    }

    public void CloseForExit()
    {
        _exiting = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            HidePopup();
        }
        base.OnClosing(e);
    }

    /// <summary>Abaixo e à direita do cursor, sem sair da área de trabalho.</summary>
    private void PlaceNearCursor()
    {
        GetCursorPos(out var cursor);
        var dpi = VisualTreeHelper.GetDpi(this);
        var area = SystemParameters.WorkArea;
        // GetCursorPos gives physical pixels, and dividing by the DPI scale gives WPF units: x =
        // 1500 at 150% becomes 1000. Math.Max keeps the upper bound from dropping below the lower
        // one when the window is wider than the work area, which would make Math.Clamp throw.
        Left = Math.Clamp(cursor.X / dpi.DpiScaleX, area.Left, Math.Max(area.Left, area.Right - ActualWidth));
        Top = Math.Clamp(cursor.Y / dpi.DpiScaleY, area.Top, Math.Max(area.Top, area.Bottom - ActualHeight));
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (IsVisible)
        {
            HidePopup();
        }
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e) => _ = _viewModel.ActivateSelectedAsync(alternate: false);

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Down:
            case Key.Up:
                var count = _viewModel.Items.Count;
                if (count == 0) return;
                var index = _viewModel.SelectedItem is { } selected ? _viewModel.Items.IndexOf(selected) : -1;
                // With no selection the index is -1, so both Down and Up select the first item. At
                // either end, the clamp keeps the selection where it is.
                index = Math.Clamp(index + (e.Key == Key.Down ? 1 : -1), 0, count - 1);
                _viewModel.SelectedItem = _viewModel.Items[index];
                ItemsList.ScrollIntoView(_viewModel.SelectedItem);
                break;
            case Key.Enter:
                _ = _viewModel.ActivateSelectedAsync(alternate: ctrl);
                break;
            case Key.Escape:
                _viewModel.CloseCommand.Execute(null);
                break;
            // In the search box, Delete still erases text while there is text after the caret.
            case Key.Delete when !(SearchBox.IsKeyboardFocused && SearchBox.CaretIndex < SearchBox.Text.Length):
                _ = _viewModel.DeleteSelectedAsync(force: Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                break;
            default:
                // Other keys return before Handled is set, so they reach the search box and the
                // list as usual.
                return;
        }
        e.Handled = true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point32
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point32 point);
}
