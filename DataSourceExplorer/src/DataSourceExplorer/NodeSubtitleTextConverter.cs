/*
 * Hides the subtitle of any node whose properties contain the ResourceStrings.U() key, the key
 * that holds a custom badge, by returning the ResourceStrings.ag() value. Unlike the badge
 * converter, mere presence of the key counts here, even when its value is blank.
 */
namespace DataSourceExplorer;
using System;
using System.Windows.Data;
using Localization;

public sealed class NodeSubtitleTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not DataSourceNodeViewModel vm)
        {
            return value?.ToString() ?? ResourceStrings.ag();
        }

        if (vm.Model.Properties.ContainsKey(ResourceStrings.U()))
        {
            return ResourceStrings.ag();
        }

        return vm.Subtitle;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
