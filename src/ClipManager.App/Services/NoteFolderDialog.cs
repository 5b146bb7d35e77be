using System.Windows;
using System.Windows.Controls;
using ClipManager.App.ViewModels;
using ClipManager.Core.Models;

namespace ClipManager.App.Services;

/// <summary>Nome e cor escolhidos no diálogo de pasta.</summary>
public sealed record NoteFolderInput(string Name, string Color);

/// <summary>Diálogo modal de pasta: nome e uma cor da paleta de <see cref="NoteColors"/>.</summary>
public sealed class NoteFolderDialog : INoteFolderDialog
{
    /// <summary>Null quando cancelado.</summary>
    public NoteFolderInput Ask(string title, string initialName, string? initialColor)
    {
        var name = new TextBox { Text = initialName, Margin = new Thickness(0, 6, 0, 12), MinWidth = 320 };
        var colors = new ListBox { Margin = new Thickness(0, 6, 0, 12), MaxWidth = 340 };
        colors.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ScrollViewer.SetHorizontalScrollBarVisibility(colors, ScrollBarVisibility.Disabled);
        var selected = NoteColors.Normalize(initialColor);
        foreach (var color in NoteColors.Palette)
        {
            var swatch = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(4), Background = NoteBrushes.FromHex(color.Hex) };
            colors.Items.Add(new ListBoxItem { Content = swatch, Tag = color.Hex, ToolTip = color.Name, IsSelected = color.Hex == selected });
        }

        var window = DialogOwner.CreateDialog(title,
            new TextBlock { Text = "Nome da pasta:" }, name,
            new TextBlock { Text = "Cor:" }, colors);
        window.Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
        return window.ShowDialog() == true
            ? new NoteFolderInput(name.Text, (string)((ListBoxItem)colors.SelectedItem).Tag)
            : null!;
    }
}
