/*
 * Swaps the application's light or dark color dictionary at runtime. It finds a merged dictionary
 * whose source ends with either theme path, removes it, and inserts the requested one.
 */
using System.Linq;
using System.Windows;

namespace DataSourceExplorer
{
    public static class ThemeManager
    {
        private const string LightTheme = "Themes/Colors.Light.xaml";
        private const string DarkTheme = "Themes/Colors.Dark.xaml";

        public static void Apply(bool darkMode)
        {
            var app = Application.Current;
            if (app is null)
            {
                return;
            }

            var mergedDictionaries = app.Resources.MergedDictionaries;
            var existingTheme = mergedDictionaries.FirstOrDefault(dictionary =>
                dictionary.Source is not null &&
                (dictionary.Source.OriginalString.EndsWith(LightTheme, StringComparison.OrdinalIgnoreCase) ||
                 dictionary.Source.OriginalString.EndsWith(DarkTheme, StringComparison.OrdinalIgnoreCase)));

            if (existingTheme is not null)
            {
                mergedDictionaries.Remove(existingTheme);
            }

            var themeDictionary = new ResourceDictionary
            {
                Source = new Uri(darkMode ? DarkTheme : LightTheme, UriKind.Relative)
            };

            // Inserting at index 0 puts the theme first, so dictionaries merged after it can
            // override its keys. When Application.Current is null, nothing changes.
            mergedDictionaries.Insert(0, themeDictionary);
        }
    }
}
