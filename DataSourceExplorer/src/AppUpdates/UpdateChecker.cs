using DataSourceExplorer.Configuration;

namespace AppUpdates;

/// <summary>
/// Startup-time background update checker. Auto-checks are rate-limited so they
/// never hit the network on every launch.
/// </summary>
internal static class UpdateChecker
{
    /// <summary>
    /// Runs the automatic update check if it is enabled and due. Returns
    /// null without touching the network when auto-check is disabled, updates
    /// are disabled, or the configured interval has not elapsed.
    /// </summary>
    public static async Task<ReleaseEntry?> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        var settings = UpdateSettingsStore.Load();
        if (!settings.EnableUpdates || !settings.AutomaticallyCheckForUpdates)
        {
            return null;
        }

        // Captured once so the due test uses a single instant.
        var now = DateTimeOffset.UtcNow;
        if (!UpdateCheckThrottle.IsCheckDue(now, settings.AutoCheckIntervalHours))
        {
            return null;
        }

        // Exceptions from the fetch propagate to the caller.
        var releases = await Updater
            .GetReleasesAsync(cancellationToken)
            .ConfigureAwait(false);

        // The check is recorded only after the fetch returns, so a failed or cancelled fetch
        // leaves the throttle unchanged and the next launch retries.
        UpdateCheckThrottle.RecordSuccessfulCheck(DateTimeOffset.UtcNow);

        return Updater.SelectLatestRelease(releases, Updater.CurrentVersion);
    }
}
