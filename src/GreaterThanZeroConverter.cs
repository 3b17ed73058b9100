/*
 * This WPF converter shows an element only when the bound value is an int above zero. Every other
 * value, including null and non-int numbers, collapses it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Gardano;

public class GreaterThanZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int count)
            return count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
