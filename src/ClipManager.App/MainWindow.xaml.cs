using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ClipManager.App.Services;
using ClipManager.App.ViewModels;

namespace ClipManager.App;

/// <summary>
/// Janela principal. Fechar só a esconde na bandeja (a não ser no encerramento real), e esconder
/// grava a nota pendente.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly AppShell _shell;

    public MainWindow(MainViewModel viewModel, AppShell shell)
    {
        _viewModel = viewModel;
        _shell = shell;
        DataContext = viewModel;
        InitializeComponent();

        viewModel.Details.TitleEditRequested += (_, _) => FocusLater(TitleBox);
        viewModel.Notes.Editor.FocusTitleRequested += (_, _) => FocusLater(NoteTitleBox);
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is false)
            {
                _ = viewModel.Notes.FlushAsync();
            }
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_shell.IsExiting)
        {
            e.Cancel = true;
            _shell.HideMainWindow();
        }
        base.OnClosing(e);
    }

    /// <summary>The box may sit on a tab that is only now being shown, so focus waits for layout.</summary>
    private void FocusLater(TextBox box) => Dispatcher.BeginInvoke(() =>
    {
        box.Focus();
        box.SelectAll();
    }, DispatcherPriority.Input);

    private void OnHistoryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double click on a row counts, not one on the scroll bar or the empty area.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(HistoryList, source) is ListBoxItem)
        {
            _ = _viewModel.ActivateSelectedAsync();
        }
    }

    /// <summary>Enter saves the title by moving the focus away, which updates the binding.</summary>
    private void OnTitleKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            HistoryList.Focus();
        }
    }
}
