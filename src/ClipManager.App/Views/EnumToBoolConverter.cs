using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ClipManager.App.Views;

/// <summary>
/// Valor igual ao parâmetro: true (ou Visible, quando o alvo é Visibility). De volta, um RadioButton
/// marcado devolve o parâmetro; desmarcado não altera nada.
/// </summary>
public sealed class EnumToBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var match = Equals(value, parameter);
        return targetType == typeof(Visibility) ? (match ? Visibility.Visible : Visibility.Collapsed) : match;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? parameter : Binding.DoNothing;
}
