/*
 * Shows the text glyph only where no image icon is available. A node is visible here exactly when
 * NodeIconImageConverter.GetNodeIcon finds no bitmap, and any non-node value keeps the glyph
 * visible.
 */
namespace DataSourceExplorer;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

public sealed class NodeIconGlyphVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DataSourceNodeViewModel vm)
        {
            return NodeIconImageConverter.GetNodeIcon(vm) == null ? Visibility.Visible : Visibility.Collapsed;
        }

        return Visibility.Visible;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
