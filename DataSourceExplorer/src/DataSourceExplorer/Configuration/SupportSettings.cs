using System.IO;
using System.Text.Json;

namespace DataSourceExplorer.Configuration;

/// <summary>
/// Where error reports go: the support endpoint (an https URL, or a loopback one) and the support
/// site, with the address for e-mail drafts when the endpoint cannot be reached.
/// </summary>
public sealed class SupportSettings
{
    public bool EnableErrorReporting { get; set; } = true;
    public string ErrorReportEndpoint { get; set; } = string.Empty;
    public string SupportSiteUrl { get; set; } = string.Empty;
    public string SupportEmailAddress { get; set; } = string.Empty;
    public int ConnectivityTimeoutSeconds { get; set; } = 5;
    public bool IncludeRecentLogsByDefault { get; set; } = true;
    public int MaxRecentLogCharacters { get; set; } = 20_000;
}

public static class SupportSettingsStore
{
    private static string SettingsFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "support-settings.json");

    /// <summary>Defaults when the file is missing or unreadable.</summary>
    public static SupportSettings Load()
    {
        try
        {
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<SupportSettings>(File.ReadAllText(SettingsFile)) ?? new SupportSettings()
                : new SupportSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new SupportSettings();
        }
    }
}
