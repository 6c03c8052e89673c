using System.Text.Json;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

/// <summary>
/// The deployables dialog's last confirmed choices (platforms, formats, output folder, row cap, run options), kept
/// in deployables-job.json beside the app's other settings and applied when the dialog opens again.
/// </summary>
public static class GenerateDeployablesJobConfigurationStore
{
    internal static string ConfigurationFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "deployables-job.json");

    private sealed class JobConfiguration
    {
        public string OutputFolder { get; set; } = string.Empty;
        public bool TargetWindows { get; set; }
        public bool TargetLinux { get; set; }
        public bool TargetAws { get; set; }
        public bool TargetAzure { get; set; }
        public bool RidWinX64 { get; set; }
        public bool RidWinArm64 { get; set; }
        public bool RidLinuxX64 { get; set; }
        public bool RidLinuxArm64 { get; set; }
        public bool GenerateCsv { get; set; }
        public bool GenerateExcel { get; set; }
        public bool IncludeConnectionStrings { get; set; }
        public int MaxRowsPerObject { get; set; }
        public bool EnableLineageArtifacts { get; set; }
        public bool EnableRunLease { get; set; }
        public bool EnableResumeFromCheckpoint { get; set; }
        public int TransientRetryCount { get; set; }
        public int TransientRetryDelayMs { get; set; }
        public bool DeployAfterGeneration { get; set; }
    }

    public static void Save(GenerateDeployablesViewModel dialog)
    {
        var configuration = new JobConfiguration
        {
            OutputFolder = dialog.OutputFolder, TargetWindows = dialog.TargetWindows, TargetLinux = dialog.TargetLinux, TargetAws = dialog.TargetAws,
            TargetAzure = dialog.TargetAzure, RidWinX64 = dialog.RidWinX64, RidWinArm64 = dialog.RidWinArm64, RidLinuxX64 = dialog.RidLinuxX64,
            RidLinuxArm64 = dialog.RidLinuxArm64, GenerateCsv = dialog.GenerateCsv, GenerateExcel = dialog.GenerateExcel,
            IncludeConnectionStrings = dialog.IncludeConnectionStrings, MaxRowsPerObject = dialog.MaxRowsPerObject,
            EnableLineageArtifacts = dialog.EnableLineageArtifacts, EnableRunLease = dialog.EnableRunLease,
            EnableResumeFromCheckpoint = dialog.EnableResumeFromCheckpoint, TransientRetryCount = dialog.TransientRetryCount,
            TransientRetryDelayMs = dialog.TransientRetryDelayMs, DeployAfterGeneration = dialog.DeployAfterGeneration
        };
        Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
        File.WriteAllText(ConfigurationFile, JsonSerializer.Serialize(configuration));
    }

    /// <summary>False when nothing was saved or the file cannot be read; the dialog then keeps its defaults.</summary>
    public static bool TryApplySavedConfiguration(GenerateDeployablesViewModel dialog)
    {
        JobConfiguration? saved;
        try
        {
            saved = File.Exists(ConfigurationFile) ? JsonSerializer.Deserialize<JobConfiguration>(File.ReadAllText(ConfigurationFile)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.Warn("Deployables", "The saved deployables configuration could not be read: {0}", ex.Message);
            return false;
        }

        if (saved is null)
            return false;
        dialog.OutputFolder = saved.OutputFolder;
        dialog.TargetWindows = saved.TargetWindows;
        dialog.TargetLinux = saved.TargetLinux;
        dialog.TargetAws = saved.TargetAws;
        dialog.TargetAzure = saved.TargetAzure;
        dialog.RidWinX64 = saved.RidWinX64;
        dialog.RidWinArm64 = saved.RidWinArm64;
        dialog.RidLinuxX64 = saved.RidLinuxX64;
        dialog.RidLinuxArm64 = saved.RidLinuxArm64;
        dialog.GenerateCsv = saved.GenerateCsv;
        dialog.GenerateExcel = saved.GenerateExcel;
        dialog.IncludeConnectionStrings = saved.IncludeConnectionStrings;
        dialog.MaxRowsPerObject = saved.MaxRowsPerObject;
        dialog.EnableLineageArtifacts = saved.EnableLineageArtifacts;
        dialog.EnableRunLease = saved.EnableRunLease;
        dialog.EnableResumeFromCheckpoint = saved.EnableResumeFromCheckpoint;
        dialog.TransientRetryCount = saved.TransientRetryCount;
        dialog.TransientRetryDelayMs = saved.TransientRetryDelayMs;
        dialog.DeployAfterGeneration = saved.DeployAfterGeneration;
        return true;
    }
}
