/*
 * Colours a node's endpoint status, read from LocalEndpointStatus for nodes or from ToString for
 * other values. The background comes from NodeBadgeBackgroundConverter.ResolveStatusBrush, with a
 * themed default when that returns null. The foreground compares a trimmed, lower-cased status
 * against fixed tokens. Themed brushes are looked up once, when each type is first used, so a
 * resource added later is not seen.
 */
namespace DataSourceExplorer;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Localization;

public sealed class NodeStatusBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Uses the application resource ResourceStrings.aH() when it exists and is a Brush, and
    /// otherwise the fixed light colour. With no running Application, the fallback is used.
    /// </summary>
    private static readonly Brush DefaultBackgroundBrush =
        GetThemedBrush(ResourceStrings.aH(), new SolidColorBrush(Color.FromRgb(241, 245, 249)));

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        string? status = null;

        if (value is DataSourceNodeViewModel vm)
        {
            status = vm.LocalEndpointStatus;
        }
        else if (value != null)
        {
            status = value.ToString();
        }

        // The status is passed on untrimmed and in its original case.
        return NodeBadgeBackgroundConverter.ResolveStatusBrush(status) ?? DefaultBackgroundBrush;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    private static Brush GetThemedBrush(string resourceKey, Brush fallback)
    {
        return Application.Current?.TryFindResource(resourceKey) as Brush ?? fallback;
    }
}

public sealed class NodeStatusForegroundConverter : IValueConverter
{
    private static readonly Brush NaForeground =
        GetThemedBrush(ResourceStrings.ah(), new SolidColorBrush(Color.FromRgb(51, 65, 85)));

    private static readonly Brush OkForeground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
    private static readonly Brush WarnForeground = new SolidColorBrush(Color.FromRgb(146, 64, 14));
    private static readonly Brush ErrorForeground = new SolidColorBrush(Color.FromRgb(153, 27, 27));

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Because the status is normalized first, a value with surrounding spaces or capital
        // letters matches the same way as its trimmed lower-case form. Null is replaced by the
        // ResourceStrings.ag() value before the comparisons.
        var status = Normalize(value is DataSourceNodeViewModel vm ? vm.LocalEndpointStatus : value?.ToString());
        // The guards are tried in order, so a status listed in two groups would take the first. Of
        // these brushes, only NaForeground can come from the theme.
        return status switch
        {
            _ when status == ResourceStrings.ac() || status == ResourceStrings.aD() || status == ResourceStrings.ad() => OkForeground,
            _ when status == ResourceStrings.af() || status == ResourceStrings.aE() => WarnForeground,
            _ when status == ResourceStrings.aG() || status == ResourceStrings.ae() || status == ResourceStrings.aF() => ErrorForeground,
            _ => NaForeground
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    private static Brush GetThemedBrush(string resourceKey, Brush fallback)
    {
        return Application.Current?.TryFindResource(resourceKey) as Brush ?? fallback;
    }

    private static string Normalize(string? token)
    {
        return token?.Trim().ToLowerInvariant() ?? ResourceStrings.ag();
    }
}
