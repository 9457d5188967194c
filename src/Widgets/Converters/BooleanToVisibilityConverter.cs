/*
 * Converts bool to Visibility, straight and inverted. Only a boxed true counts as true; null,
 * non-bool values or the string "True" count as false. Converting back treats Hidden like
 * Collapsed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SpeedMonitor.Widgets.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

[ValueConversion(typeof(bool), typeof(Visibility))]
public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null or non-bool input gives Visible here; ConvertBack returns true for both Collapsed and
    /// Hidden.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}
