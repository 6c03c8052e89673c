using System.IO;
using System.Text.Json;
using AppUpdates;

namespace DataSourceExplorer.Configuration;

/// <summary>Update settings, kept beside the app's other settings in the user's profile.</summary>
public sealed class UpdateSettings
{
    public bool EnableUpdates { get; set; } = true;

    public bool AutomaticallyCheckForUpdates { get; set; } = true;

    public int AutoCheckIntervalHours { get; set; } = 24;

    /// <summary>The release manifest (ReleaseFeed JSON); the vendor's installer sets it.</summary>
    public string ReleaseFeedUrl { get; set; } = string.Empty;

    public int FeedTimeoutSeconds { get; set; } = 15;

    public string Channel { get; set; } = ProductDistribution.ChannelStable;
}

public static class UpdateSettingsStore
{
    internal static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataSourceExplorerClient");

    private static string SettingsFile => Path.Combine(SettingsFolder, "update-settings.json");

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public static UpdateSettings Load()
    {
        try
        {
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(SettingsFile)) ?? new UpdateSettings()
                : new UpdateSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new UpdateSettings();
        }
    }

    public static void Save(UpdateSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Remembers when the release feed was last read, so automatic checks run at most once an interval.</summary>
public static class UpdateCheckThrottle
{
    private static string StateFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "update-check.json");

    /// <summary>Due when no check was recorded, or the last one is at least the interval (at least an hour) old.</summary>
    public static bool IsCheckDue(DateTimeOffset nowUtc, int intervalHours)
    {
        try
        {
            if (!File.Exists(StateFile)) return true;
            var last = JsonSerializer.Deserialize<DateTimeOffset>(File.ReadAllText(StateFile));
            return nowUtc - last >= TimeSpan.FromHours(Math.Max(1, intervalHours)) || last > nowUtc;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    public static void RecordSuccessfulCheck(DateTimeOffset nowUtc)
    {
        Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(nowUtc));
    }

    public static void ClearCheckState()
    {
        if (File.Exists(StateFile)) File.Delete(StateFile);
    }
}
