using System.Net;
using System.Net.Sockets;
using System.Text;
using AppUpdates;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.App.Tests;

/// <summary>
/// The update flow against a release feed served on loopback. The settings folder is moved to a
/// temp folder for these tests (they run one after another in this class).
/// </summary>
[Collection("Settings folder")]
public sealed class UpdaterTests : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string feedUrl;
    private readonly byte[] package = Encoding.UTF8.GetBytes("installer bytes");

    public UpdaterTests()
    {
        // Points the settings folder at a new temp folder, so the saves below never touch the
        // user's own settings and each test starts without any.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("dse-config").FullName);
        // Port 0 lets the OS pick a free port. The probe is stopped at once so the listener can
        // bind that port by its number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}/";
        feedUrl = root + "feed.json";
        listener.Prefixes.Add(root);
        listener.Start();
        // Only the stable channel should come back from this feed, so the preview entry must be
        // dropped even though its version is the highest.
        var feed = $$"""
            {"schemaVersion":1,"releases":[
              {"version":"0.5.0","channel":"stable","downloadUrl":"{{root}}old.zip","sha256":"00"},
              {"version":"99.0.0-preview","channel":"preview","downloadUrl":"{{root}}preview.zip"},
              {"version":"9.0.0","channel":"stable","downloadUrl":"{{root}}new.zip","sha256":"{{new string('0', 64)}}"}]}
            """;
        // Every path but /feed.json gets the same package bytes. The loop ends when Dispose closes
        // the listener and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                var body = context.Request.Url!.AbsolutePath == "/feed.json" ? Encoding.UTF8.GetBytes(feed) : package;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        UpdateSettingsStore.Save(new UpdateSettings { ReleaseFeedUrl = feedUrl });
        // Forgets any recorded last check, so the throttle cannot skip the first automatic check
        // in this class.
        UpdateCheckThrottle.ClearCheckState();
    }

    public void Dispose() => listener.Close();

    [Fact]
    public async Task Releases_of_the_channel_are_read_newest_first_and_compared_with_the_running_version()
    {
        var releases = await Updater.GetReleasesAsync(CancellationToken.None);
        // The preview release is gone, and the stable ones are ordered newest first, not in feed
        // order.
        Assert.Equal(["9.0.0", "0.5.0"], releases.Select(r => r.Version));
        Assert.Equal("9.0.0", Updater.SelectLatestRelease(releases, "1.0.0")!.Version);
        // Nothing is offered when the running version already equals the newest release.
        Assert.Null(Updater.SelectLatestRelease(releases, "9.0.0"));
        Assert.Equal(VersionTransitionDirection.Upgrade, Updater.GetTransitionFromCurrent("9.0.0"));
        Assert.Equal(VersionTransitionDirection.Downgrade, Updater.GetTransitionFromCurrent("0.5.0"));
        Assert.Equal(VersionTransitionDirection.Repair, Updater.GetTransitionFromCurrent(Updater.CurrentVersion));

        // A package whose SHA-256 differs from the feed's is refused before any installer starts.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.DownloadPackageAsync(releases[0], CancellationToken.None));
        Assert.Contains("SHA-256", error.Message);
        // A refused package must not be left in the updates folder.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DataSourceExplorer", "updates", "new.zip")));
    }

    [Fact]
    public async Task Automatic_checks_run_only_when_enabled_and_due()
    {
        UpdateSettingsStore.Save(new UpdateSettings { ReleaseFeedUrl = feedUrl, AutomaticallyCheckForUpdates = false });
        Assert.Null(await UpdateChecker.CheckForUpdatesAsync());

        // Automatic checks are on again here, with a 24-hour interval.
        UpdateSettingsStore.Save(new UpdateSettings { ReleaseFeedUrl = feedUrl, AutoCheckIntervalHours = 24 });
        Assert.Equal("9.0.0", (await UpdateChecker.CheckForUpdatesAsync())!.Version);
        // The check was recorded: the next one waits for the interval.
        Assert.Null(await UpdateChecker.CheckForUpdatesAsync());
        // 25 hours after the recorded check is past the 24-hour interval, so a check is due.
        Assert.True(UpdateCheckThrottle.IsCheckDue(DateTimeOffset.UtcNow.AddHours(25), 24));
        UpdateCheckThrottle.ClearCheckState();
        Assert.True(UpdateCheckThrottle.IsCheckDue(DateTimeOffset.UtcNow, 24));
    }
}
