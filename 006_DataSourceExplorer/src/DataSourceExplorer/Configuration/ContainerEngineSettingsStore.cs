using System.IO;
using System.Text.Json;

namespace DataSourceExplorer.Configuration;

/// <summary>
/// The container engine settings (container-engine.json beside the app's other settings). An
/// installer that sets up the engine leaves its settings as container-engine.installed.json, which
/// <see cref="ContainerRuntimeBootstrapService"/> adopts at the next start.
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

public static class ContainerRuntimeBootstrapService
{
    /// <summary>
    /// Adopts the settings an engine installer left, once: they become the engine settings and the
    /// installer's file is removed. False when there is nothing to adopt or it cannot be read; it
    /// never throws, since the app starts either way.
    /// </summary>
    public static bool TryFinalizeInstalledRuntime()
    {
        try
        {
            var installed = ContainerEngineSettingsStore.InstalledSettingsFile;
            if (!File.Exists(installed)) return false;
            if (JsonSerializer.Deserialize<ContainerEngineSettings>(File.ReadAllText(installed)) is null) return false;
            File.Move(installed, ContainerEngineSettingsStore.SettingsFile, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
