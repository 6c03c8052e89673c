using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppUpdates;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

/// <summary>
/// The deployables dialog's last confirmed choices, kept as GenerationSettings in deployables-job.json beside the
/// app's other settings and applied when the dialog opens again: every setting the dialog has under the same name and
/// type, the destination preset, and the destination's connection string and password only encrypted for the Windows
/// user.
/// </summary>
public static class GenerateDeployablesJobConfigurationStore
{
    internal static string ConfigurationFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "deployables-job.json");

    private static IEnumerable<(PropertyInfo Saved, PropertyInfo Dialog)> SharedSettings()
        => typeof(GenerationSettings).GetProperties()
            .Select(saved => (Saved: saved, Dialog: typeof(GenerateDeployablesViewModel).GetProperty(saved.Name)))
            .Where(pair => pair.Dialog is not null && pair.Dialog.PropertyType == pair.Saved.PropertyType && pair.Saved.Name != nameof(GenerationSettings.DestinationConnectionString))
            .Select(pair => (pair.Saved, pair.Dialog!));

    public static void Save(GenerateDeployablesViewModel dialog)
    {
        var settings = new GenerationSettings { DestinationTargetSystem = dialog.DestinationTargetSystem };
        foreach (var (saved, shown) in SharedSettings().Where(pair => pair.Saved.CanWrite))
            saved.SetValue(settings, shown.GetValue(dialog));
        if (OperatingSystem.IsWindows())
        {
            settings.DestinationConnectionStringProtected = Protect(dialog.DestinationConnectionString);
            settings.DestinationPasswordProtected = Protect(dialog.DestinationPassword);
        }

        Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
        File.WriteAllText(ConfigurationFile, JsonSerializer.Serialize(settings));
    }

    /// <summary>False when nothing was saved or the file cannot be read; the dialog then keeps its defaults.</summary>
    public static bool TryApplySavedConfiguration(GenerateDeployablesViewModel dialog)
    {
        GenerationSettings? settings;
        try
        {
            settings = File.Exists(ConfigurationFile) ? JsonSerializer.Deserialize<GenerationSettings>(File.ReadAllText(ConfigurationFile)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.Warn("Deployables", "The saved deployables configuration could not be read: {0}", ex.Message);
            return false;
        }

        if (settings is null)
            return false;
        dialog.SelectedDestinationPreset = dialog.AvailableDestinationPresets.FirstOrDefault(preset => string.Equals(preset.TargetSystem, settings.DestinationTargetSystem, StringComparison.OrdinalIgnoreCase))
            ?? dialog.SelectedDestinationPreset;
        foreach (var (saved, shown) in SharedSettings().Where(pair => pair.Dialog.GetSetMethod() is not null))
            shown.SetValue(dialog, saved.GetValue(settings) ?? shown.GetValue(dialog));
        // Resume is only kept once routing and its write mode, applied after it above, allow it.
        dialog.EnableResumeFromCheckpoint = settings.EnableResumeFromCheckpoint;
        if (OperatingSystem.IsWindows())
        {
            dialog.DestinationConnectionString = Unprotect(settings.DestinationConnectionStringProtected);
            dialog.DestinationPassword = Unprotect(settings.DestinationPasswordProtected);
        }

        return true;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string Protect(string value)
        => string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string Unprotect(string? value)
    {
        try
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
