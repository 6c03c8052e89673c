using System.Globalization;
using System.IO;

namespace DataSourceExplorer.Services;

/// <summary>
/// The lab guide: Docs/lab-guide/{language}/README.md beside the program, in the interface's
/// language when there is a translation, else in English.
/// </summary>
public sealed class LabGuideContentService
{
    private static string GuideRoot => Path.Combine(AppContext.BaseDirectory, "Docs", "lab-guide");

    /// <summary>The guide folder for a culture: "pt-BR" for Portuguese, else the two-letter language.</summary>
    public static string NormalizeCultureFolder(string? cultureName)
    {
        var name = (cultureName ?? string.Empty).Trim();
        if (name.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return "pt-BR";
        var language = name.Split('-')[0].ToLowerInvariant();
        return language.Length == 0 ? "en" : language;
    }

    public string GetGuideFilePath(CultureInfo culture)
    {
        var localized = Path.Combine(GuideRoot, NormalizeCultureFolder(culture.Name), "README.md");
        return File.Exists(localized) ? localized : Path.Combine(GuideRoot, "en", "README.md");
    }

    public string LoadGuideMarkdown(CultureInfo culture)
    {
        var path = GetGuideFilePath(culture);
        return File.Exists(path) ? File.ReadAllText(path) : $"# Lab guide\n\nThe lab guide was not found at {path}.";
    }

    /// <summary>The first level-one heading, or "Lab guide".</summary>
    public static string ExtractTitle(string? markdown) =>
        HelpContentService.ExtractTitle(markdown) is { Length: > 0 } title ? title : "Lab guide";
}
