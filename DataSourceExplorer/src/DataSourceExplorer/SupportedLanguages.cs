namespace DataSourceExplorer;

/// <summary>
/// The interface languages offered in the language picker (culture name and its own display name);
/// each has a flag under Assets/Flags.
/// </summary>
public static class SupportedLanguages
{
    public const string Culture1 = "en-US";
    public const string Display1 = "English";
    public const string Culture2 = "de-DE";
    public const string Display2 = "Deutsch";
    public const string Culture3 = "fr-FR";
    public const string Display3 = "Français";
    public const string Culture4 = "es-ES";
    public const string Display4 = "Español";
    public const string Culture5 = "tr-TR";
    public const string Display5 = "Türkçe";
    public const string Culture6 = "az-Latn-AZ";
    public const string Display6 = "Azərbaycan dili";
}
