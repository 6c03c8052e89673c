using System.Globalization;
using System.IO;
using DataSourceExplorer;
using DataSourceExplorer.Configuration;

namespace AppUpdates;

/// <summary>
/// The interface language: one of SupportedLanguages, chosen by the user (ui-language.txt beside
/// the app's other settings) or else matched from the system's UI culture.
/// </summary>
internal static class UiLanguage
{
    private static readonly string[] Cultures =
    [
        SupportedLanguages.Culture1, SupportedLanguages.Culture2, SupportedLanguages.Culture3,
        SupportedLanguages.Culture4, SupportedLanguages.Culture5, SupportedLanguages.Culture6
    ];

    private static string SettingsFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "ui-language.txt");

    public static string GetUiLanguage()
    {
        try
        {
            if (File.Exists(SettingsFile)) return MatchCultureLanguage(File.ReadAllText(SettingsFile).Trim());
        }
        catch (IOException)
        {
        }

        return MatchCultureLanguage(CultureInfo.CurrentUICulture.Name);
    }

    /// <summary>
    /// The supported culture with the same name, else the first with the same language ("de-AT"
    /// gives "de-DE"), else the first supported one.
    /// </summary>
    public static string MatchCultureLanguage(string? culture)
    {
        var name = (culture ?? string.Empty).Trim();
        var language = name.Split('-')[0];
        return Cultures.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase))
            ?? Cultures.FirstOrDefault(c => string.Equals(c.Split('-')[0], language, StringComparison.OrdinalIgnoreCase))
            ?? Cultures[0];
    }

    public static void SaveUiLanguage(string culture)
    {
        Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
        File.WriteAllText(SettingsFile, MatchCultureLanguage(culture));
    }
}
