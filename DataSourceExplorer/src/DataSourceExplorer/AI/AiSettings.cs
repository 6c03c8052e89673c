/*
 * Saves the AI choices as indented JSON in the shared settings folder, and keeps each provider's
 * API key in its own file, encrypted with Windows data protection for the current user. Load
 * returns defaults when the file is missing, unreadable or malformed, while Save creates the
 * folder and lets write errors propagate. A key is taken from the provider's environment variable
 * first and from its file second. GetProfile stores any profile it creates in the dictionary, so
 * the next Save writes it out.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.AI;

/// <summary>The endpoint and model remembered for one provider.</summary>
public sealed class AiProviderProfile
{
    public string Endpoint { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}

/// <summary>The AI choices shared by the advisor and the support chat (ai-settings.json).</summary>
public sealed class AiSettings
{
    public AiProviderKind Provider { get; set; } = AiProviderKind.Local;
    public bool UseAi { get; set; }
    public bool AllowOnlineAi { get; set; }
    public Dictionary<AiProviderKind, AiProviderProfile> Profiles { get; set; } = new();

    /// <summary>The provider's profile, created with the catalog's default endpoint on first use.</summary>
    public AiProviderProfile GetProfile(AiProviderKind provider)
    {
        // A missing profile is added to the dictionary, not just returned, so later edits to that
        // same instance are kept; its model starts empty and its endpoint is the catalog default.
        if (!Profiles.TryGetValue(provider, out var profile))
            Profiles[provider] = profile = new AiProviderProfile { Endpoint = AiProviderCatalog.Get(provider).DefaultEndpoint };
        return profile;
    }
}

public static class AiSettingsStore
{
    private static string SettingsFile => Path.Combine(UpdateSettingsStore.SettingsFolder, "ai-settings.json");

    public static AiSettings Load()
    {
        try
        {
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(SettingsFile)) ?? new AiSettings()
                : new AiSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AiSettings();
        }
    }

    public static void Save(AiSettings settings)
    {
        Directory.CreateDirectory(UpdateSettingsStore.SettingsFolder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// API keys per provider: the provider's environment variable wins; otherwise the key saved on this
/// PC, encrypted for the current Windows user.
/// </summary>
public static class AiSecretStore
{
    private static string KeyFile(AiProviderKind provider) => Path.Combine(UpdateSettingsStore.SettingsFolder, "ai-keys", provider + ".key");

    public static string? GetApiKey(AiProviderKind provider)
    {
        var fromEnvironment = EnvironmentApiKey(provider);
        // A whitespace-only variable counts as unset, so the saved file is used instead.
        if (!string.IsNullOrWhiteSpace(fromEnvironment)) return fromEnvironment;
        var file = KeyFile(provider);
        if (!File.Exists(file)) return null;
        try
        {
            // Decryption uses no extra entropy and the current-user scope, so a file written by
            // another Windows user, or one damaged on disk, fails here and reads as no key; errors
            // from reading the file itself are not caught.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public static void SetApiKey(AiProviderKind provider, string apiKey)
    {
        // A blank key deletes the saved one instead of being stored; any other key is trimmed
        // before it is encrypted.
        if (string.IsNullOrWhiteSpace(apiKey)) { ClearApiKey(provider); return; }
        var file = KeyFile(provider);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey.Trim()), null, DataProtectionScope.CurrentUser));
    }

    public static void ClearApiKey(AiProviderKind provider)
    {
        var file = KeyFile(provider);
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// This checks only that a key file exists, so it can be true while GetApiKey returns null for
    /// a file that no longer decrypts.
    /// </summary>
    public static bool HasApiKey(AiProviderKind provider) => IsUsingEnvironmentApiKey(provider) || File.Exists(KeyFile(provider));

    public static bool IsUsingEnvironmentApiKey(AiProviderKind provider) => !string.IsNullOrWhiteSpace(EnvironmentApiKey(provider));

    private static string? EnvironmentApiKey(AiProviderKind provider)
    {
        var variable = AiProviderCatalog.GetApiKeyEnvironmentVariable(provider);
        return string.IsNullOrWhiteSpace(variable) ? null : Environment.GetEnvironmentVariable(variable);
    }
}
