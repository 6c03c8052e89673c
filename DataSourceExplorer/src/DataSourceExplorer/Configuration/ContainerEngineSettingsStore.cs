using System.IO;
using System.Text.Json;

namespace DataSourceExplorer.Configuration;

/// <summary>
/// The container engine settings (container-engine.json beside the app's other settings). An
/// installer that sets up the engine leaves its settings as container-engine.installed.json, which
/// Services.ContainerRuntimeBootstrapService adopts at the next start.
/// </summary>
public static class ContainerEngineSettingsStore
{
    internal static string SettingsFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "container-engine.json");

    internal static string InstalledSettingsFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "container-engine.installed.json");

    /// <summary>Defaults (engine off) when the file is missing or unreadable.</summary>
    public static ContainerEngineSettings Load()
    {
        try
        {
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<ContainerEngineSettings>(File.ReadAllText(SettingsFile)) ?? new ContainerEngineSettings()
                : new ContainerEngineSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new ContainerEngineSettings();
        }
    }
}
