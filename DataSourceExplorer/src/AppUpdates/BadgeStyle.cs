/*
 * Turns a target-system or object-type string into the text and the background and foreground
 * brushes of a badge. The text comes straight from DataSourceRegistry. Each brush method first
 * normalizes its input, then compares it against a fixed list of resource strings and builds a new
 * frozen solid brush for the first match. A value that matches nothing falls back to a brush from
 * the application's resources, or to a fixed RGB brush when no such resource exists. Nothing is
 * cached or shared between calls, so every brush lookup allocates a new brush.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ResourceStrings = Localization.ResourceStrings;

namespace AppUpdates
{
    internal static class BadgeStyle
    {
        /// <summary>
        /// Unlike the brush methods, the text methods pass the raw value on without normalizing it,
        /// so any handling of spacing or case is left to DataSourceRegistry.
        /// </summary>
        public static string TargetSystemText(string? targetSystem) => DataSourceRegistry.GetBadge(targetSystem);

        public static string ObjectTypeText(string? objectType) => DataSourceRegistry.GetObjectTypeLabel(objectType);

        /// <summary>
        /// Arms are tried top to bottom and the first match wins; cS and cU share one colour. The
        /// input is normalized and then compared with ordinal ==, so a resource string holding
        /// whitespace or uppercase letters could never match its arm. For example, " Foo Bar "
        /// becomes "foobar" and gets the brush of whichever key equals "foobar", or else the aH
        /// resource brush.
        /// </summary>
        public static Brush TargetSystemBackground(string? targetSystem)
        {
            var normalizedValue = NormalizeValue(targetSystem);

            // The default arm looks up the aH application resource and uses RGB 241, 245, 249 as
            // the brush when that lookup fails.
            return normalizedValue switch
            {
                _ when normalizedValue == ResourceStrings.Bn() => CreateFrozenBrush((byte)219, (byte)234, (byte)254),
                _ when normalizedValue == ResourceStrings.bE() => CreateFrozenBrush((byte)255, (byte)228, (byte)230),
                _ when normalizedValue == ResourceStrings.bd() => CreateFrozenBrush((byte)243, (byte)232, (byte)255),
                _ when normalizedValue == ResourceStrings.cS() ||
                       normalizedValue == ResourceStrings.cU() => CreateFrozenBrush((byte)220, (byte)252, (byte)231),
                _ when normalizedValue == ResourceStrings.BM() => CreateFrozenBrush((byte)255, (byte)237, (byte)213),
                _ when normalizedValue == ResourceStrings.cT() => CreateFrozenBrush((byte)224, (byte)242, (byte)254),
                _ when normalizedValue == ResourceStrings.BO() => CreateFrozenBrush((byte)220, (byte)252, (byte)231),
                _ when normalizedValue == ResourceStrings.cu() => CreateFrozenBrush((byte)243, (byte)232, (byte)255),
                _ when normalizedValue == ResourceStrings.bK() => CreateFrozenBrush((byte)207, (byte)250, (byte)254),
                _ when normalizedValue == ResourceStrings.ct() => CreateFrozenBrush((byte)237, (byte)233, (byte)254),
                _ when normalizedValue == ResourceStrings.BK() => CreateFrozenBrush((byte)255, (byte)237, (byte)213),
                _ when normalizedValue == ResourceStrings.bD() => CreateFrozenBrush((byte)254, (byte)243, (byte)199),
                _ when normalizedValue == ResourceStrings.cs() => CreateFrozenBrush((byte)226, (byte)232, (byte)240),
                _ when normalizedValue == ResourceStrings.be() => CreateFrozenBrush((byte)252, (byte)231, (byte)243),
                _ when normalizedValue == ResourceStrings.bf() => CreateFrozenBrush((byte)254, (byte)226, (byte)226),
                _ => FindBrush(ResourceStrings.aH(), new SolidColorBrush(Color.FromRgb(241, 245, 249)))
            };
        }

        /// <summary>
        /// Lists the same keys in the same order as TargetSystemBackground, so each background
        /// pairs with its foreground. A key added to only one of the two methods gets the default
        /// brush from the other.
        /// </summary>
        public static Brush TargetSystemForeground(string? targetSystem)
        {
            var normalizedValue = NormalizeValue(targetSystem);

            // Unmatched values use the ah resource key, not the aH key that the background uses,
            // with RGB 51, 65, 85 as the fallback.
            return normalizedValue switch
            {
                _ when normalizedValue == ResourceStrings.Bn() => CreateFrozenBrush((byte)29, (byte)78, (byte)216),
                _ when normalizedValue == ResourceStrings.bE() => CreateFrozenBrush((byte)190, (byte)24, (byte)93),
                _ when normalizedValue == ResourceStrings.bd() => CreateFrozenBrush((byte)126, (byte)34, (byte)206),
                _ when normalizedValue == ResourceStrings.cS() ||
                       normalizedValue == ResourceStrings.cU() => CreateFrozenBrush((byte)22, (byte)101, (byte)52),
                _ when normalizedValue == ResourceStrings.BM() => CreateFrozenBrush((byte)180, (byte)83, (byte)9),
                _ when normalizedValue == ResourceStrings.cT() => CreateFrozenBrush((byte)3, (byte)105, (byte)161),
                _ when normalizedValue == ResourceStrings.BO() => CreateFrozenBrush((byte)22, (byte)101, (byte)52),
                _ when normalizedValue == ResourceStrings.cu() => CreateFrozenBrush((byte)124, (byte)58, (byte)237),
                _ when normalizedValue == ResourceStrings.bK() => CreateFrozenBrush((byte)14, (byte)116, (byte)144),
                _ when normalizedValue == ResourceStrings.ct() => CreateFrozenBrush((byte)109, (byte)40, (byte)217),
                _ when normalizedValue == ResourceStrings.BK() => CreateFrozenBrush((byte)194, (byte)65, (byte)12),
                _ when normalizedValue == ResourceStrings.bD() => CreateFrozenBrush((byte)146, (byte)64, (byte)14),
                _ when normalizedValue == ResourceStrings.cs() => CreateFrozenBrush((byte)51, (byte)65, (byte)85),
                _ when normalizedValue == ResourceStrings.be() => CreateFrozenBrush((byte)190, (byte)24, (byte)93),
                _ when normalizedValue == ResourceStrings.bf() => CreateFrozenBrush((byte)185, (byte)28, (byte)28),
                _ => FindBrush(ResourceStrings.ah(), new SolidColorBrush(Color.FromRgb(51, 65, 85)))
            };
        }

        /// <summary>
        /// Follows the same pattern as TargetSystemBackground over the seven object-type keys and
        /// shares its aH default.
        /// </summary>
        public static Brush ObjectTypeBackground(string? objectType)
        {
            var normalizedValue = NormalizeValue(objectType);

            return normalizedValue switch
            {
                _ when normalizedValue == ResourceStrings.cV() => CreateFrozenBrush((byte)219, (byte)234, (byte)254),
                _ when normalizedValue == ResourceStrings.cv() => CreateFrozenBrush((byte)220, (byte)252, (byte)231),
                _ when normalizedValue == ResourceStrings.cW() => CreateFrozenBrush((byte)243, (byte)232, (byte)255),
                _ when normalizedValue == ResourceStrings.cw() => CreateFrozenBrush((byte)224, (byte)231, (byte)255),
                _ when normalizedValue == ResourceStrings.cX() => CreateFrozenBrush((byte)254, (byte)243, (byte)199),
                _ when normalizedValue == ResourceStrings.cx() => CreateFrozenBrush((byte)254, (byte)226, (byte)226),
                _ when normalizedValue == ResourceStrings.cY() => CreateFrozenBrush((byte)204, (byte)251, (byte)241),
                _ => FindBrush(ResourceStrings.aH(), new SolidColorBrush(Color.FromRgb(241, 245, 249)))
            };
        }

        /// <summary>
        /// Foreground counterpart of ObjectTypeBackground over the same seven keys, defaulting to
        /// the ah resource.
        /// </summary>
        public static Brush ObjectTypeForeground(string? objectType)
        {
            var normalizedValue = NormalizeValue(objectType);

            return normalizedValue switch
            {
                _ when normalizedValue == ResourceStrings.cV() => CreateFrozenBrush((byte)29, (byte)78, (byte)216),
                _ when normalizedValue == ResourceStrings.cv() => CreateFrozenBrush((byte)22, (byte)101, (byte)52),
                _ when normalizedValue == ResourceStrings.cW() => CreateFrozenBrush((byte)126, (byte)34, (byte)206),
                _ when normalizedValue == ResourceStrings.cw() => CreateFrozenBrush((byte)67, (byte)56, (byte)202),
                _ when normalizedValue == ResourceStrings.cX() => CreateFrozenBrush((byte)146, (byte)64, (byte)14),
                _ when normalizedValue == ResourceStrings.cx() => CreateFrozenBrush((byte)185, (byte)28, (byte)28),
                _ when normalizedValue == ResourceStrings.cY() => CreateFrozenBrush((byte)15, (byte)118, (byte)110),
                _ => FindBrush(ResourceStrings.ah(), new SolidColorBrush(Color.FromRgb(51, 65, 85)))
            };
        }

        /// <summary>
        /// Maps null to an empty string and drops every whitespace character anywhere in the value,
        /// not just at the ends. It then lowercases with the invariant culture so the result does
        /// not vary with the user's locale; for example, " SQL  Server " yields "sqlserver".
        /// </summary>
        private static string NormalizeValue(string? value)
            => new string((value ?? string.Empty)
                .Where(static character => !char.IsWhiteSpace(character))
                .ToArray())
                .Trim()
                .ToLowerInvariant();

        /// <summary>
        /// Freezing makes the brush read-only, which lets WPF skip change tracking and allows the
        /// brush to be used from threads other than the one that created it.
        /// </summary>
        private static Brush CreateFrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Returns fallbackBrush when there is no current Application, when the key is not found in
        /// its resources, or when the found resource is not a Brush.
        /// </summary>
        private static Brush FindBrush(string resourceKey, Brush fallbackBrush)
        {
            return Application.Current?.TryFindResource(resourceKey) as Brush ?? fallbackBrush;
        }
    }
}
