/*
 * Collapses a target whose bound value is null or whose text form is empty or whitespace only. Any
 * other value makes it visible.
 */
namespace DataSourceExplorer;
using System;
using System.Windows;
using System.Windows.Data;

public sealed class StringNotEmptyToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return string.IsNullOrWhiteSpace(value?.ToString()) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
