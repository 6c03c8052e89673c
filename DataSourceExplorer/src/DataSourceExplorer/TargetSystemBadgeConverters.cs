/*
 * Exposes the BadgeStyle text and brush methods as WPF value converters, one per method. Each
 * Convert passes the bound value's ToString result to BadgeStyle, so a null value arrives there as
 * null and a non-string value, such as an enum, arrives as its string form. Each ConvertBack
 * returns Binding.DoNothing, which leaves the source untouched.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DataSourceExplorer;

public sealed class TargetSystemBadgeTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppUpdates.BadgeStyle.TargetSystemText(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// The brush converters return whatever brush BadgeStyle builds: a matched value yields a frozen
/// brush, and an unmatched one yields an application resource or the fallback brush.
/// </summary>
public sealed class TargetSystemBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppUpdates.BadgeStyle.TargetSystemBackground(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class TargetSystemBadgeForegroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppUpdates.BadgeStyle.TargetSystemForeground(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Object-type counterparts of the target-system converters above, using BadgeStyle's object-type
/// mapping with its own smaller key list.
/// </summary>
public sealed class ObjectTypeBadgeTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppUpdates.BadgeStyle.ObjectTypeText(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class ObjectTypeBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppUpdates.BadgeStyle.ObjectTypeBackground(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

public sealed class ObjectTypeBadgeForegroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => AppUpdates.BadgeStyle.ObjectTypeForeground(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
