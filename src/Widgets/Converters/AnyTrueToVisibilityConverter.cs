using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SpeedMonitor.Widgets.Converters;

/// <summary>
/// Multi-value BooleanToVisibility with OR (not AND): visible as soon as
/// any input is true.
/// </summary>
public sealed class AnyTrueToVisibilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // An empty array or values that are all non-bool, such as UnsetValue during binding setup,
        // collapse the element.
        foreach (var v in values)
            if (v is bool b && b) return Visibility.Visible;
        return Visibility.Collapsed;
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
