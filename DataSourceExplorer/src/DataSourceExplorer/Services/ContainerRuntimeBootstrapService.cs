using System.IO;
using System.Text.Json;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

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
