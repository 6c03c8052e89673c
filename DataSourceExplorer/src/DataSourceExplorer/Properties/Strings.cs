/*
 * Each of these properties returns the narrator message stored under its own name in the string
 * resources, fetched from LocalizationManager.Instance in the current interface language.
 */
namespace DataSourceExplorer.Properties;

/// <summary>The speech narrator's messages, from the app's string resources in the interface's language.</summary>
internal static class Strings
{
    /// <summary>
    /// Each property body looks the text up again on every read, because nameof turns the
    /// property's own name into the key; nothing is cached here.
    /// </summary>
    public static string Narration_ErrorNoText => LocalizationManager.Instance[nameof(Narration_ErrorNoText)];
    public static string Narration_ErrorUnavailable => LocalizationManager.Instance[nameof(Narration_ErrorUnavailable)];
    public static string Narration_ErrorNoMatchingVoice => LocalizationManager.Instance[nameof(Narration_ErrorNoMatchingVoice)];
    public static string Narration_ErrorCancelled => LocalizationManager.Instance[nameof(Narration_ErrorCancelled)];
    public static string Narration_ErrorPlaybackFailed => LocalizationManager.Instance[nameof(Narration_ErrorPlaybackFailed)];
}
