/*
 * Runs the settings dialog, which has two areas: license activation and release management. The
 * constructor fills every field from ActivationService, UpdateSettingsStore and the localization
 * table. The Loaded handler can then fetch the release list once the window is shown. The license
 * actions (copy, paste, apply, remove, open activation dialog) report through SetActionStatus, and
 * those that change the stored token call RefreshStoredLicenseStatus so the status block matches
 * what ActivationService now holds. Release actions go through RefreshAvailableVersionsAsync,
 * which builds the list items, and InstallReleaseAsync, which downloads a chosen package and shuts
 * the application down. Controls are disabled while an update call runs: the refresh re-enables
 * them in every case, the install only when it fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AppUpdates;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Views;


public partial class SettingsWindow : Window
{
    /// <summary>
    /// When true, the Loaded handler fetches the release list without user action; the public
    /// constructor sets it to true.
    /// </summary>
    private readonly bool _checkForVersionsOnLoad;
    /// <summary>
    /// Version to flag as preferred in the list built on load; null or blank flags none.
    /// </summary>
    private readonly string? _preferredVersion;

    /// <summary>
    /// Default entry point: checks for versions on load and prefers no version.
    /// </summary>
    public SettingsWindow()
        : this(checkForVersionsOnLoad: true, preferredVersion: null)
    {
    }

    internal SettingsWindow(bool checkForVersionsOnLoad, string? preferredVersion)
    {
        _checkForVersionsOnLoad = checkForVersionsOnLoad;
        _preferredVersion = preferredVersion;
        // InitializeComponent assigns the named control fields, so it must run before any of them
        // are touched below.
        InitializeComponent();
        MachineCodeTextBox.Text = ActivationService.Instance.CurrentMachineCode;
        StoredPathTextBlock.Text = ActivationService.Instance.GetLicenseFilePath();
        LicenseKeyTextBox.Text = string.Empty;
        CurrentVersionTextBlock.Text = Updater.CurrentVersion;
        UpdateSettings updateSettings = UpdateSettingsStore.Load();
        // Any channel value other than "preview" (case-insensitive) shows the stable-version
        // label.
        LatestVersionLabelTextBlock.Text = LocalizationManager.Instance[
            updateSettings.Channel.Equals("preview", StringComparison.OrdinalIgnoreCase)
                ? "SettingsUpdatesLatestPreviewVersion"
                : "SettingsUpdatesLatestStableVersion"];
        // These placeholders remain until a successful fetch replaces them in
        // UpdateLatestVersionSummary.
        LatestVersionTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesLatestUnavailable"];
        LatestVersionStatusTextBlock.Text = string.Empty;
        UpdateStatusTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesReady"];
        AutoCheckUpdatesCheckBox.IsChecked = updateSettings.AutomaticallyCheckForUpdates;
        RefreshStoredLicenseStatus();
        // The rollback line is filled only when TrustedClock has flagged a rollback; otherwise it
        // stays empty.
        RuntimeClockStatusTextBlock.Text = TrustedClock.Instance.RollbackDetected
            ? LocalizationManager.Instance["SettingsLicenseClockRollbackDetected"]
            : string.Empty;
        // The version fetch waits for Loaded so it starts after the window exists on screen rather
        // than inside the constructor.
        Loaded += SettingsWindow_Loaded;
    }

    /// <summary>
    /// Focus is set before the fetch starts, so the key box is ready while releases load; failures
    /// of this automatic fetch are logged rather than shown in a dialog.
    /// </summary>
    private async void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LicenseKeyTextBox.Focus();
        if (_checkForVersionsOnLoad)
            await RefreshAvailableVersionsAsync(_preferredVersion, showErrors: false);
    }

    private void OpenActivation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog receives the current stored status. After it closes, the status block and
            // the machine code are both reread so they reflect anything stored during the dialog.
            LicenseVerificationResult currentStatus = ActivationService.Instance.GetStoredLicenseStatus(null);
            ActivationWindow window = new(currentStatus)
            {
                Owner = this
            };

            window.ShowDialog();
            RefreshStoredLicenseStatus();
            MachineCodeTextBox.Text = ActivationService.Instance.CurrentMachineCode;
        }
        catch (Exception ex)
        {
            AppLog.Error("SettingsWindow", ex, "Failed to open activation workflow from Settings.");
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["ActivationWindowTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the license status block from the stored token. A valid result with a payload shows
    /// three lines in the accent brush: the summary, the local-time expiry, and the registered
    /// note. Any other result shows the verification error in the muted brush, or the generic
    /// missing-license text when the error is blank.
    /// </summary>
    private void RefreshStoredLicenseStatus()
    {
        ActivationService activationService = ActivationService.Instance;
        LicenseVerificationResult result = activationService.GetStoredLicenseStatus(null);

        if (result.IsValid && result.Payload is not null)
        {
            // The summary is computed against LicenseGate's trusted time rather than the raw
            // system clock.
            DateTimeOffset referenceTime = LicenseGate.Instance.TrustedUtcNow;
            string licenseSummary = LicenseTokenUtility.FormatLicenseSummary(result.Payload, referenceTime);
            // A payload without an expiry shows the localized not-specified text in place of a
            // date.
            string expiresUtc = result.Payload.ExpiresUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss",
                LocalizationManager.Instance.Culture) ?? LocalizationManager.Instance["ActivationNotSpecified"];
            CurrentStatusTextBlock.Text = string.Join(Environment.NewLine, [
                licenseSummary,
                string.Format(LocalizationManager.Instance["ActivationDetailExpiresFmt"], expiresUtc),
                LocalizationManager.Instance["ActivationStatusRegistered"]
            ]);
            CurrentStatusTextBlock.Foreground = (Brush)FindResource("AccentBrush");
            return;
        }

        CurrentStatusTextBlock.Text = string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? LocalizationManager.Instance["ActivationStatusMissing"]
            : result.ErrorMessage;
        CurrentStatusTextBlock.Foreground = (Brush)FindResource("MutedTextBrush");
    }

    /// <summary>
    /// Writes a one-line outcome to the action status bar. brushKey must name a Brush resource, or
    /// FindResource or the cast throws.
    /// </summary>
    private void SetActionStatus(string message, string brushKey)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.Foreground = (Brush)FindResource(brushKey);
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard calls can throw, for example when another process holds the clipboard. The
            // catch reports such errors both in the status bar and in a message box.
            Clipboard.SetText(MachineCodeTextBox.Text ?? string.Empty);
            SetActionStatus(LocalizationManager.Instance["ActivationCopied"], "AccentBrush");
        }
        catch (Exception ex)
        {
            SetActionStatus(ex.Message, "TextBrush");
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PasteKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Non-text clipboard content is ignored silently, with no status change.
            if (!Clipboard.ContainsText())
                return;

            // Trimming drops surrounding whitespace and line breaks picked up while copying, and
            // the caret is then placed after the pasted text.
            LicenseKeyTextBox.Text = Clipboard.GetText().Trim();
            LicenseKeyTextBox.CaretIndex = LicenseKeyTextBox.Text.Length;
            LicenseKeyTextBox.Focus();
            SetActionStatus(LocalizationManager.Instance["ActivationPasted"], "AccentBrush");
        }
        catch (Exception ex)
        {
            SetActionStatus(ex.Message, "TextBrush");
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The token is trimmed before both the emptiness check and registration, so
            // whitespace-only input counts as empty.
            string token = (LicenseKeyTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                string message = LocalizationManager.Instance["ActivationValidationRequired"];
                SetActionStatus(message, "MutedTextBrush");
                MessageBox.Show(this, message, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                LicenseKeyTextBox.Focus();
                return;
            }

            // Invalid tokens are reported through the returned result, while the catch below
            // handles exceptions. On failure the status is still refreshed so the block matches
            // what is now stored.
            LicenseVerificationResult result = ActivationService.Instance.RegisterToken(token);
            if (!result.IsValid)
            {
                string message = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? LocalizationManager.Instance["ActivationStatusMissing"]
                    : result.ErrorMessage;
                SetActionStatus(message, "TextBrush");
                MessageBox.Show(this, message, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshStoredLicenseStatus();
                return;
            }

            // The key box is cleared only on success, so a rejected key stays in place for
            // editing.
            LicenseKeyTextBox.Text = string.Empty;
            RefreshStoredLicenseStatus();
            SetActionStatus(LocalizationManager.Instance["SettingsLicenseApplySuccessMessage"], "AccentBrush");
            MessageBox.Show(this, LocalizationManager.Instance["SettingsLicenseApplySuccessMessage"],
                LocalizationManager.Instance["SettingsLicenseApplySuccessTitle"],
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetActionStatus(ex.Message, "TextBrush");
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RemoveKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Removal needs an explicit Yes; any other answer leaves the stored token untouched.
            MessageBoxResult confirmation = MessageBox.Show(
                this,
                LocalizationManager.Instance["ActivationRemoveKeyConfirm"],
                LocalizationManager.Instance["ActivationRemoveKeyTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmation != MessageBoxResult.Yes)
                return;

            ActivationService.Instance.ClearStoredToken();
            LicenseKeyTextBox.Text = string.Empty;
            RefreshStoredLicenseStatus();
            SetActionStatus(LocalizationManager.Instance["ActivationRemoveKeyDone"], "AccentBrush");
        }
        catch (Exception ex)
        {
            SetActionStatus(ex.Message, "TextBrush");
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["ActivationValidationErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Manual checks show errors in a message box, unlike the quiet check run on load.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAvailableVersionsAsync(preferredVersion: null, showErrors: true);
    }

    /// <summary>
    /// Fetches the release list and rebinds the list control and the latest-version summary. A
    /// failure leaves the previously bound list in place, puts the error in the status line, and
    /// either shows it in a dialog or logs a warning, depending on showErrors. The finally block
    /// re-enables the controls whatever the outcome.
    /// </summary>
    private async Task RefreshAvailableVersionsAsync(string? preferredVersion, bool showErrors)
    {
        CheckUpdatesButton.IsEnabled = false;
        ReleaseItemsControl.IsEnabled = false;
        UpdateStatusTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesChecking"];

        try
        {
            IReadOnlyList<ReleaseEntry> releases = await Updater.GetReleasesAsync(CancellationToken.None);
            // The fetch is recorded as successful before the list is built, so an exception while
            // building still counts as a successful check.
            UpdateCheckThrottle.RecordSuccessfulCheck(DateTimeOffset.UtcNow);
            IReadOnlyList<DseReleaseCenterItem> catalog = BuildReleaseCenterItems(releases, preferredVersion);
            ReleaseItemsControl.ItemsSource = catalog;
            UpdateLatestVersionSummary(releases);
            // Three releases, for example, produce the found-format text with 3, and zero releases
            // produce the none text.
            UpdateStatusTextBlock.Text = releases.Count == 0
                ? LocalizationManager.Instance["SettingsUpdatesNone"]
                : string.Format(LocalizationManager.Instance["SettingsUpdatesFoundFmt"], releases.Count);
        }
        catch (Exception ex)
        {
            UpdateStatusTextBlock.Text = ex.Message;
            if (showErrors)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.Instance["SettingsUpdatesErrorTitle"],
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                AppLog.Warn("SettingsWindow", "Automatic release-catalog refresh failed: {0}", ex.Message);
            }
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
            ReleaseItemsControl.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns each release into a list item. The transition from the installed version picks the
    /// wording: Upgrade and Downgrade have their own labels, and every other direction uses the
    /// repair/installed wording. Only Repair marks an item as current. The item at index 0 is
    /// flagged latest, so the order returned by GetReleasesAsync decides which release that is.
    /// </summary>
    private IReadOnlyList<DseReleaseCenterItem> BuildReleaseCenterItems(IReadOnlyList<ReleaseEntry> releases, string? preferredVersion)
    {
        List<DseReleaseCenterItem> items = new(releases.Count);
        for (int index = 0; index < releases.Count; index++)
        {
            ReleaseEntry release = releases[index];
            VersionTransitionDirection direction = Updater.GetTransitionFromCurrent(release.Version);
            bool isCurrent = direction == VersionTransitionDirection.Repair;
            // A null or blank preferred version matches nothing. Otherwise the match ignores case,
            // so "1.2.0-Beta" matches "1.2.0-beta".
            bool isPreferred = !string.IsNullOrWhiteSpace(preferredVersion)
                && string.Equals(release.Version, preferredVersion, StringComparison.OrdinalIgnoreCase);
            string actionLabel = direction switch
            {
                VersionTransitionDirection.Upgrade => LocalizationManager.Instance["SettingsUpdatesActionUpgrade"],
                VersionTransitionDirection.Downgrade => LocalizationManager.Instance["SettingsUpdatesActionDowngrade"],
                _ => LocalizationManager.Instance["SettingsUpdatesActionRepair"]
            };
            string statusLabel = direction switch
            {
                VersionTransitionDirection.Upgrade => LocalizationManager.Instance["SettingsUpdatesStatusNewer"],
                VersionTransitionDirection.Downgrade => LocalizationManager.Instance["SettingsUpdatesStatusOlder"],
                _ => LocalizationManager.Instance["SettingsUpdatesStatusInstalled"]
            };
            // The publish date is shown in local time as a date only; a release without a date
            // gets an empty label.
            string publishedLabel = release.PublishedUtc.HasValue
                ? string.Format(LocalizationManager.Instance["SettingsUpdatesPublishedFmt"],
                    release.PublishedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd"))
                : string.Empty;
            // Blank notes are replaced by a localized placeholder; other notes are trimmed.
            string notes = string.IsNullOrWhiteSpace(release.ReleaseNotes)
                ? LocalizationManager.Instance["SettingsUpdatesNoReleaseNotes"]
                : release.ReleaseNotes.Trim();

            items.Add(new DseReleaseCenterItem
            {
                Release = release,
                Version = release.Version,
                PublishedLabel = publishedLabel,
                ReleaseNotes = notes,
                StatusLabel = statusLabel,
                ActionLabel = actionLabel,
                IsCurrent = isCurrent,
                IsLatest = index == 0,
                IsPreferred = isPreferred
            });
        }

        return items;
    }

    /// <summary>
    /// Shows the first release's version and how it relates to the installed one. Upgrade means an
    /// update is available and Repair means up to date. Any other direction reports the installed
    /// build as newer. An empty list restores the unavailable placeholder and the none text.
    /// </summary>
    private void UpdateLatestVersionSummary(IReadOnlyList<ReleaseEntry> releases)
    {
        if (releases.Count == 0)
        {
            LatestVersionTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesLatestUnavailable"];
            LatestVersionStatusTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesNone"];
            return;
        }

        ReleaseEntry latest = releases[0];
        LatestVersionTextBlock.Text = latest.Version;
        LatestVersionStatusTextBlock.Text = Updater.GetTransitionFromCurrent(latest.Version) switch
        {
            VersionTransitionDirection.Upgrade => LocalizationManager.Instance["SettingsUpdatesUpdateAvailable"],
            VersionTransitionDirection.Repair => LocalizationManager.Instance["SettingsUpdatesUpToDate"],
            _ => LocalizationManager.Instance["SettingsUpdatesInstalledNewer"]
        };
    }

    /// <summary>
    /// Saves the checkbox state at once. It loads the stored settings, changes only this flag and
    /// saves, so the other stored settings are kept. Enabling the option also clears the throttle's
    /// check state. If loading or saving throws, the checkbox is reset from the stored settings so
    /// it shows the saved value.
    /// </summary>
    private void AutoCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            UpdateSettings settings = UpdateSettingsStore.Load();
            bool enabled = AutoCheckUpdatesCheckBox.IsChecked == true;
            settings.AutomaticallyCheckForUpdates = enabled;
            UpdateSettingsStore.Save(settings);

            if (enabled) UpdateCheckThrottle.ClearCheckState();

            UpdateStatusTextBlock.Text = LocalizationManager.Instance[
                enabled ? "SettingsUpdatesAutoCheckEnabled" : "SettingsUpdatesAutoCheckDisabled"];
        }
        catch (Exception ex)
        {
            AutoCheckUpdatesCheckBox.IsChecked = UpdateSettingsStore.Load().AutomaticallyCheckForUpdates;
            UpdateStatusTextBlock.Text = ex.Message;
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["SettingsUpdatesErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The clicked element's DataContext is the item built by BuildReleaseCenterItems; clicks from
    /// elements bound to anything else are ignored.
    /// </summary>
    private async void ReleaseAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not DseReleaseCenterItem item)
            return;

        await InstallReleaseAsync(item.Release);
    }

    /// <summary>
    /// Asks for confirmation with the version and direction wording, then disables the update
    /// controls, including the auto-check box, and downloads the package. On success the
    /// application is shut down and the controls stay disabled. On failure the error is shown and
    /// all three controls are re-enabled.
    /// </summary>
    private async Task InstallReleaseAsync(ReleaseEntry release)
    {
        VersionTransitionDirection direction = Updater.GetTransitionFromCurrent(release.Version);
        string directionLabel = direction switch
        {
            VersionTransitionDirection.Upgrade => LocalizationManager.Instance["SettingsUpdatesDirectionUpgrade"],
            VersionTransitionDirection.Downgrade => LocalizationManager.Instance["SettingsUpdatesDirectionDowngrade"],
            _ => LocalizationManager.Instance["SettingsUpdatesDirectionRepair"]
        };
        MessageBoxResult confirmation = MessageBox.Show(
            this,
            string.Format(LocalizationManager.Instance["SettingsUpdatesConfirmFmt"], release.Version, directionLabel),
            LocalizationManager.Instance["SettingsUpdatesSection"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmation != MessageBoxResult.Yes)
            return;

        CheckUpdatesButton.IsEnabled = false;
        AutoCheckUpdatesCheckBox.IsEnabled = false;
        ReleaseItemsControl.IsEnabled = false;
        UpdateStatusTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesInstalling"];

        try
        {
            await Updater.DownloadPackageAsync(release, CancellationToken.None);
            UpdateStatusTextBlock.Text = LocalizationManager.Instance["SettingsUpdatesStarted"];
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateStatusTextBlock.Text = ex.Message;
            MessageBox.Show(this, ex.Message, LocalizationManager.Instance["SettingsUpdatesErrorTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
            CheckUpdatesButton.IsEnabled = true;
            AutoCheckUpdatesCheckBox.IsEnabled = true;
            ReleaseItemsControl.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
