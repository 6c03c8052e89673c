/*
 * Shows the image only for a node whose icon resolves through GetNodeIcon. For nodes this is the
 * exact inverse of the glyph visibility converter, but here non-node values collapse instead of
 * showing.
 */
namespace DataSourceExplorer;
using System;
using System.Windows;
using System.Windows.Data;

public sealed class NodeIconImageVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return value is DataSourceNodeViewModel vm && NodeIconImageConverter.GetNodeIcon(vm) != null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
