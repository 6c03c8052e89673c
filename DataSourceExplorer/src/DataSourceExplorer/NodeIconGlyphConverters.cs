/*
 * Turns a free-text object kind or column data type into a glyph string. Each converter tries
 * substring checks in a fixed order and returns the glyph for the first hit. Both fall back to
 * ResourceStrings.N() when nothing matches, and neither converts back.
 */
namespace DataSourceExplorer;
using System;
using System.Windows.Data;
using Localization;

public sealed class ObjectKindToGlyphConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null becomes the ResourceStrings.ag() value. The text is upper-cased because
        // string.Contains is ordinal and case-sensitive, so the tokens tested below match only in
        // their upper-case form. The first token found decides, so a kind containing two tokens
        // gets the glyph of the earlier check. Two of the checks return the same
        // ResourceStrings.p() glyph.
        var kind = (value?.ToString() ?? ResourceStrings.ag()).ToUpperInvariant();
        if (kind.Contains(ResourceStrings.y())) return ResourceStrings.r();
        if (kind.Contains(ResourceStrings.Z())) return ResourceStrings.p();
        if (kind.Contains(ResourceStrings.Cb())) return ResourceStrings.S();
        if (kind.Contains(ResourceStrings.CC())) return ResourceStrings.ab();
        if (kind.Contains(ResourceStrings.Cc())) return ResourceStrings.p();
        if (kind.Contains(ResourceStrings.CD())) return ResourceStrings.z();
        return ResourceStrings.N();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public sealed class DataTypeToGlyphConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Lower-cased for the same reason, so the tokens below must be lower-case to match.
        var dataType = (value?.ToString() ?? ResourceStrings.ag()).ToLowerInvariant();
        // Unlike every other test here, ResourceStrings.CE() must equal the whole data type rather
        // than appear inside it.
        if (dataType.Contains(ResourceStrings.Cd()) || dataType == ResourceStrings.CE() || dataType.Contains(ResourceStrings.Ce()))
        {
            return ResourceStrings.W();
        }
        if (dataType.Contains(ResourceStrings.CF()) || dataType.Contains(ResourceStrings.Cf()))
        {
            return ResourceStrings.CG();
        }
        if (dataType.Contains(ResourceStrings.Cg()) || dataType.Contains(ResourceStrings.CH()) || dataType.Contains(ResourceStrings.Ch()) || dataType.Contains(ResourceStrings.CI()) || dataType.Contains(ResourceStrings.Ci()))
        {
            return ResourceStrings.z();
        }
        if (dataType.Contains(ResourceStrings.CJ()) || dataType.Contains(ResourceStrings.Cj()) || dataType.Contains(ResourceStrings.CK()) || dataType.Contains(ResourceStrings.Ck()) || dataType.Contains(ResourceStrings.CL()))
        {
            return ResourceStrings.ab();
        }
        if (dataType.Contains(ResourceStrings.Cl()) || dataType.Contains(ResourceStrings.CM()))
        {
            return ResourceStrings.Cm();
        }
        if (dataType.Contains(ResourceStrings.CN()) || dataType.Contains(ResourceStrings.bo()) || dataType.Contains(ResourceStrings.Cn()) || dataType.Contains(ResourceStrings.CO()))
        {
            return ResourceStrings.Co();
        }
        return ResourceStrings.N();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
