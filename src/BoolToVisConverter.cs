/*
 * Two WPF converters map a bound boolean to Visibility for one-way bindings, and both throw if a
 * binding tries to convert back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Gardano;

public class BoolToVisConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a bool, null included, counts as false and collapses the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

// false → Visible
public class InverseBoolToVisConverter : IValueConverter
{
    /// <summary>
    /// Here a non-bool or null value counts as false and leaves the element visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
