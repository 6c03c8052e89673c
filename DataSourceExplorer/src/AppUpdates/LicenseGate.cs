/*
 * Runs a single watchdog on the WPF dispatcher that checks the stored license status against
 * TrustedClock time. When the license is no longer valid, it stops its timer and shows a modal
 * ActivationWindow over the application's disabled windows. StartAsync subscribes to
 * LicenseChanged, starts TrustedClock from the initial payload, runs one check at once and starts
 * the timer. Stop undoes that wiring and saves trusted time. The check interval shortens as expiry
 * nears. _isActivationWindowOpen blocks checks and a second activation flow while the dialog is up
 * or pending.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;

namespace AppUpdates;

/// 应用运行时授权监测与激活执行器。
/// 负责激活码到期校验以及激活窗体的生命周期管理。
internal sealed class LicenseGate
{
    /// <summary>
    /// Created eagerly with a private constructor, so every caller shares one timer and one set of
    /// flags.
    /// </summary>
    private static readonly LicenseGate _instance = new();
    public static LicenseGate Instance => _instance;
    /// <summary>
    /// The parameterless DispatcherTimer binds to the dispatcher of the thread that first touches
    /// Instance, and its ticks run there.
    /// </summary>
    private readonly DispatcherTimer _licenseCheckTimer = new();
    private Window? _mainWindow;
    private bool _isActivationWindowOpen; // 是否正在显示激活窗口
    private bool _isRunning;
    /// <summary>
    /// Lets RefreshLicenseConfigurationState reactivate TrustedClock only when a different license
    /// id appears.
    /// </summary>
    private string? _lastLicenseId;

    private LicenseGate()
    {
        _licenseCheckTimer.Tick += OnCheckTimerTick;
        // Starting value only; after each valid check AdjustTimerInterval overwrites it.
        _licenseCheckTimer.Interval = TimeSpan.FromMinutes(1);
    }

    public DateTimeOffset TrustedUtcNow => TrustedClock.Instance.UtcNow;

    /// 启动安全监控。
    public async Task StartAsync(Window mainWindow, LicenseVerificationResult initialResult)
    {
        // Assigned before the running guard, so a repeat call only swaps in the new window.
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));

        if (_isRunning)
            return;

        _isRunning = true;
        ActivationService.Instance.LicenseChanged += OnLicenseChanged;

        var dispatcherTask = Task.CompletedTask;
        if (initialResult.Payload != null)
        {
            _lastLicenseId = initialResult.Payload.LicenseId;
            // The activation is started here but awaited only after the first check and the timer
            // start, so startup is not held up by it.
            dispatcherTask = TrustedClock.Instance.ActivateAsync(initialResult.Payload, CancellationToken.None);
        }

        ActivationService.Instance.ConfigureTrustedTimeProvider(() => TrustedClock.Instance.UtcNow);
        // If this check finds an invalid license, TriggerActivationFlowAsync sets the open flag
        // before its first await, so the timer below stays stopped.
        OnCheckTimerTick(this, EventArgs.Empty);

        if (!_isActivationWindowOpen)
            _licenseCheckTimer.Start();

        try
        {
            await dispatcherTask.ConfigureAwait(false);

            if (Application.Current == null)
                return;

            // ConfigureAwait(false) may resume off the UI thread, so the recheck is marshalled
            // back once trusted time is ready.
            await Application.Current.Dispatcher.InvokeAsync(RecheckIfRunning);
        }
        catch (Exception ex)
        {
            // A failure is only logged; monitoring stays active.
            AppLog.Warn("安全监测", "可信时间初始化失败：{0}", ex.Message);
        }
    }

    /// 停止安全监控。
    public void Stop()
    {
        if (!_isRunning)
            return;

        _licenseCheckTimer.Stop();
        ActivationService.Instance.LicenseChanged -= OnLicenseChanged;
        ActivationService.Instance.ConfigureTrustedTimeProvider(null);
        TrustedClock.Instance.SaveTrustedTime();

        _isRunning = false;
    }

    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        if (!_isRunning || Application.Current == null)
            return;

        // The event may come from any thread, so the refresh is queued on the dispatcher instead
        // of run inline.
        _ = Application.Current.Dispatcher.BeginInvoke(new Action(RefreshLicenseConfigurationState));
    }

    private void OnCheckTimerTick(object? sender, EventArgs e)
    {
        if (!_isRunning || _isActivationWindowOpen || _mainWindow == null || Application.Current == null)
            return;

        var currentUtc = TrustedClock.Instance.UtcNow;
        var result = ActivationService.Instance.GetStoredLicenseStatus(currentUtc);

        if (result.IsValid && result.Payload != null)
        {
            _lastLicenseId = result.Payload.LicenseId;
            AdjustTimerInterval(result.Payload, currentUtc);
            return;
        }

        // The timer stays stopped during activation and is restarted only after a successful one.
        _licenseCheckTimer.Stop();
        TrustedClock.Instance.SaveTrustedTime();

        // Fire-and-forget; exceptions are caught inside the flow.
        _ = TriggerActivationFlowAsync(result);
    }

    private void AdjustTimerInterval(LicensePayload payload, DateTimeOffset currentUtc)
    {
        var evaluation = LicenseRuntimePolicy.Evaluate(payload, currentUtc);
        var remaining = evaluation.Remaining;

        // Example: 3 minutes remaining skips this branch, matches the 5-minute one and checks
        // every 5 seconds.
        if (remaining <= TimeSpan.FromMinutes(1))
        {
            _licenseCheckTimer.Interval = TimeSpan.FromSeconds(1);
            return;
        }

        if (remaining <= TimeSpan.FromMinutes(5))
        {
            _licenseCheckTimer.Interval = TimeSpan.FromSeconds(5);
            return;
        }

        if (remaining <= TimeSpan.FromHours(1))
        {
            _licenseCheckTimer.Interval = TimeSpan.FromSeconds(15);
            return;
        }

        _licenseCheckTimer.Interval = TimeSpan.FromMinutes(1);
    }

    private async Task TriggerActivationFlowAsync(LicenseVerificationResult result)
    {
        if (_isActivationWindowOpen || Application.Current == null || _mainWindow == null)
            return;

        // Set before any await so re-entrant ticks bail out. The finally clears it only if the
        // main window is hidden or the timer was restarted; otherwise the idle callback in
        // RunInlineActivationFlow clears it.
        _isActivationWindowOpen = true;
        var authorizedScope = _mainWindow;

        try
        {
            await Application.Current.Dispatcher.InvokeAsync(() => RunInlineActivationFlow(result, authorizedScope));
        }
        catch (Exception ex)
        {
            AppLog.Error("安全监测", ex, "安全监控执行激活跳转发生严重异常");
            // Keeps the main window visible but unusable when the flow throws.
            if (authorizedScope.IsVisible)
                authorizedScope.IsEnabled = false; // 降级保护
        }
        finally
        {
            // 激活结束
            if (!authorizedScope.IsVisible || _licenseCheckTimer.IsEnabled)
                _isActivationWindowOpen = false;
        }
    }

    private void RunInlineActivationFlow(LicenseVerificationResult result, Window? linkedWindow)
    {
        // Snapshot of visible windows with their enabled state, so they can be restored after the
        // dialog.
        var childWindows = Application.Current.Windows
            .Cast<Window>()
            .Where(w => w.IsVisible)
            .ToDictionary(w => w, w => w.IsEnabled);

        // Prefers the active window as dialog owner, falling back to the main window.
        var targetOwner = childWindows.Keys.FirstOrDefault(w => w.IsActive) ?? linkedWindow;

        foreach (var window in childWindows.Keys)
        {
            if (window != targetOwner)
                window.IsEnabled = false;
        }

        var activationWindow = new ActivationWindow(result)
        {
            Owner = targetOwner,
            Topmost = true
        };

        // Blocks in a nested message loop until the dialog closes.
        var success = activationWindow.ShowDialog();

        if (success == true)
        {
            // Re-reads the stored status, because a true dialog result alone does not prove a
            // valid license.
            var activeResult = ActivationService.Instance.GetStoredLicenseStatus(DateTimeOffset.UtcNow);
            if (activeResult.IsValid && activeResult.Payload != null)
            {
                _lastLicenseId = activeResult.Payload.LicenseId;
                TrustedClock.Instance.Activate(activeResult.Payload);
                ActivationService.Instance.ConfigureTrustedTimeProvider(() => TrustedClock.Instance.UtcNow);

                foreach (var kvp in childWindows)
                {
                    if (kvp.Key.IsVisible)
                        kvp.Key.IsEnabled = kvp.Value;
                }

                _licenseCheckTimer.Start();
                AppLog.Info("安全监测", "激活成功，系统已恢复正常运行状态。");
                return;
            }
        }

        // Failure path: restore the windows' states, then close the main window.
        foreach (var kvp in childWindows)
        {
            if (kvp.Key.IsVisible)
                kvp.Key.IsEnabled = kvp.Value;
        }

        linkedWindow?.Close();

        // If the close did not take effect, the flag is cleared at idle priority and a new check
        // runs, which reopens activation while the license stays invalid.
        if (linkedWindow?.IsVisible == true)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                _isActivationWindowOpen = false;
                OnCheckTimerTick(this, EventArgs.Empty);
            }));
        }
    }

    private void RecheckIfRunning()
    {
        if (_isRunning)
            OnCheckTimerTick(this, EventArgs.Empty);
    }

    private void RefreshLicenseConfigurationState()
    {
        var result = ActivationService.Instance.GetStoredLicenseStatus(DateTimeOffset.UtcNow);
        if (result.IsValid && result.Payload != null &&
            !string.Equals(_lastLicenseId, result.Payload.LicenseId, StringComparison.Ordinal))
        {
            _lastLicenseId = result.Payload.LicenseId;
            TrustedClock.Instance.Activate(result.Payload);
        }

        // Runs a check even when the id is unchanged, so a revoked or expired license is acted on
        // promptly.
        OnCheckTimerTick(this, EventArgs.Empty);
    }
}
