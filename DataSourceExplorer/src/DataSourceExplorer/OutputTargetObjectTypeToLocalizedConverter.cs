/*
 * Converts an output-target object type into display text for WPF bindings. The string form of the
 * value is matched against a fixed list of known type strings, each tied to a resource key, and a
 * match is looked up through LocalizationManager. Anything unknown is shown unchanged, and
 * conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ResourceStrings = Localization.ResourceStrings;

namespace DataSourceExplorer;

public sealed class OutputTargetObjectTypeToLocalizedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value is replaced by ag() before the blank check, and a blank string returns ag()
        // directly without a localization lookup.
        var rawValue = value?.ToString() ?? ResourceStrings.ag();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return ResourceStrings.ag();
        }

        // Matching is exact and case-sensitive, and the first match wins. The culture argument is
        // not used, so the language comes from LocalizationManager alone. string.Empty marks an
        // unknown value for the check below.
        var resourceKey = rawValue switch
        {
            _ when rawValue == ResourceStrings.CP() => ResourceStrings.cd(),
            _ when rawValue == ResourceStrings.Cr() => ResourceStrings.cE(),
            _ when rawValue == ResourceStrings.Cs() => ResourceStrings.ce(),
            _ when rawValue == ResourceStrings.Ct() => ResourceStrings.cF(),
            _ when rawValue == ResourceStrings.CU() => ResourceStrings.cf(),
            _ when rawValue == ResourceStrings.Cp() => ResourceStrings.cG(),
            _ when rawValue == ResourceStrings.Cu() => ResourceStrings.cg(),
            _ when rawValue == ResourceStrings.CQ() => ResourceStrings.cH(),
            _ when rawValue == ResourceStrings.Cq() => ResourceStrings.ch(),
            _ when rawValue == ResourceStrings.CY() => ResourceStrings.cI(),
            _ when rawValue == ResourceStrings.Cz() => ResourceStrings.ci(),
            _ when rawValue == ResourceStrings.CS() => ResourceStrings.cJ(),
            _ when rawValue == ResourceStrings.cA() => ResourceStrings.cj(),
            _ when rawValue == ResourceStrings.CV() => ResourceStrings.cK(),
            _ when rawValue == ResourceStrings.ca() => ResourceStrings.ck(),
            _ when rawValue == ResourceStrings.Cv() => ResourceStrings.cL(),
            _ when rawValue == ResourceStrings.cB() => ResourceStrings.cl(),
            _ when rawValue == ResourceStrings.CW() => ResourceStrings.cM(),
            _ when rawValue == ResourceStrings.cb() => ResourceStrings.cm(),
            _ when rawValue == ResourceStrings.cC() => ResourceStrings.cN(),
            _ when rawValue == ResourceStrings.CT() => ResourceStrings.cn(),
            _ when rawValue == ResourceStrings.cc() => ResourceStrings.cO(),
            _ when rawValue == ResourceStrings.Cy() => ResourceStrings.co(),
            _ when rawValue == ResourceStrings.Cw() => ResourceStrings.cP(),
            _ when rawValue == ResourceStrings.CX() => ResourceStrings.cp(),
            _ when rawValue == ResourceStrings.Cx() => ResourceStrings.cQ(),
            _ when rawValue == ResourceStrings.cD() => ResourceStrings.cq(),
            _ when rawValue == ResourceStrings.CZ() => ResourceStrings.cR(),
            _ when rawValue == ResourceStrings.CR() => ResourceStrings.cr(),
            _ => string.Empty
        };

        // For example, a value that matches none of the arms, such as a type name not in the list,
        // is returned as its own raw string.
        return string.IsNullOrWhiteSpace(resourceKey)
            ? rawValue
            : LocalizationManager.Instance[resourceKey];
    }

    /// <summary>
    /// Binding.DoNothing tells WPF to leave the source property untouched if the binding is ever
    /// two-way.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
