using System.Text.Json;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

/// <summary>The data catalog's selected tables and fields, kept in catalog.json beside the app's other settings.</summary>
public static class CatalogStore
{
    internal static string CatalogFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "catalog.json");

    /// <summary>An empty list when the file is missing.</summary>
    public static IReadOnlyList<CatalogSelectionItem> Load()
        => File.Exists(CatalogFile)
            ? JsonSerializer.Deserialize<List<CatalogSelectionItem>>(File.ReadAllText(CatalogFile)) ?? new List<CatalogSelectionItem>()
            : new List<CatalogSelectionItem>();

    public static void Save(IReadOnlyList<CatalogSelectionItem> items)
    {
        Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
        File.WriteAllText(CatalogFile, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }
}
