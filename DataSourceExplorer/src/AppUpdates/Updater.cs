using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DataSourceExplorer.Configuration;

namespace AppUpdates;

internal enum VersionTransitionDirection
{
    Upgrade,
    Downgrade,
    Repair
}

/// <summary>Values of the release manifest's runtime, channel and package type.</summary>
internal static class ProductDistribution
{
    public const string RuntimeSelfContained = "self-contained";
    public const string ChannelStable = "stable";
    public const string PackageTypeDistribution = "distribution";
}

/// <summary>
/// Reads the release manifest at the feed URL setting, compares releases with the running version,
/// and downloads a package, checking its SHA-256 before the installer gets it.
/// </summary>
internal static class Updater
{
    private static readonly JsonSerializerOptions FeedOptions = new(JsonSerializerDefaults.Web);

    public static string CurrentVersion => DataSourceExplorer.Version.AppVersion;

    /// <summary>The releases of the configured channel, newest version first.</summary>
    public static async Task<IReadOnlyList<ReleaseEntry>> GetReleasesAsync(CancellationToken cancellationToken)
    {
        var settings = UpdateSettingsStore.Load();
        if (!Uri.TryCreate(settings.ReleaseFeedUrl, UriKind.Absolute, out var feedUri))
            throw new InvalidOperationException("No release feed URL is configured.");

        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Clamp(settings.FeedTimeoutSeconds, 5, 120)) };
        var feed = await client.GetFromJsonAsync<ReleaseFeed>(feedUri, FeedOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The release feed is empty.");
        return feed.Releases
            .Where(r => !string.IsNullOrWhiteSpace(r.Version) && string.Equals(r.Channel, settings.Channel, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => ParseVersion(r.Version))
            .ToList();
    }

    /// <summary>The newest release above the current version, or null when there is none.</summary>
    public static ReleaseEntry? SelectLatestRelease(IReadOnlyList<ReleaseEntry> releases, string currentVersion)
    {
        var current = ParseVersion(currentVersion);
        return releases.Where(r => ParseVersion(r.Version) > current).MaxBy(r => ParseVersion(r.Version));
    }

    public static VersionTransitionDirection GetTransitionFromCurrent(string version)
    {
        var comparison = ParseVersion(version).CompareTo(ParseVersion(CurrentVersion));
        return comparison > 0 ? VersionTransitionDirection.Upgrade
            : comparison < 0 ? VersionTransitionDirection.Downgrade
            : VersionTransitionDirection.Repair;
    }

    /// <summary>
    /// Downloads the package to the temp folder, refuses it unless its SHA-256 matches the
    /// manifest, then starts it (the installer) through the shell.
    /// </summary>
    public static async Task DownloadPackageAsync(ReleaseEntry release, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url))
            throw new InvalidOperationException("The release has no download URL.");

        var folder = Path.Combine(Path.GetTempPath(), "DataSourceExplorer", "updates");
        Directory.CreateDirectory(folder);
        var fileName = string.IsNullOrWhiteSpace(release.PackageFileName) ? Path.GetFileName(url.LocalPath) : Path.GetFileName(release.PackageFileName);
        var path = Path.Combine(folder, fileName);

        using (var client = new HttpClient())
        await using (var source = await client.GetStreamAsync(url, cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(path))
        {
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        string actual;
        await using (var stream = File.OpenRead(path))
        {
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }

        if (!string.Equals(actual, release.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException($"The downloaded package's SHA-256 does not match the release feed ({fileName}).");
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Numeric parts only ("2.1.0-preview" reads as 2.1.0); text that is no version sorts lowest.</summary>
    private static System.Version ParseVersion(string? text)
    {
        var numeric = new string((text ?? string.Empty).Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        return System.Version.TryParse(numeric.Contains('.') ? numeric : numeric + ".0", out var version) ? version : new System.Version(0, 0);
    }
}
