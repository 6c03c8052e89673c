/*
 * Runs the lab setup assistant's checks as a fixed sequence of steps and records each outcome in
 * the shared Steps list through AddStep and CompleteStep. RunWorkflowAsync is the entry point: it
 * resets state, then either runs the remote sequence in RunStepsAsync or the local checks. The
 * remote sequence goes ping, credentials, remote host and PowerShell, host probe, emulator,
 * install actions and finally the remote lab deploy. A gate that fails early still adds the
 * remaining steps as Skipped with a reason, so the list is filled out. The remoteReachable flag is
 * carried through and can change on the way, which decides which later steps run.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Localization;

namespace DataSourceExplorer;

public sealed partial class LabSetupAssistantViewModel : ViewModelBase
{
    /// <summary>
    /// Runs the remote checks in order; each later step reads remoteReachable and the option flags,
    /// so reordering the blocks changes which steps are skipped.
    /// </summary>
    private async Task RunStepsAsync()
    {
        PingProbe probe = new PingProbe();
        probe.Owner = this;
        LabSetupStepItem pingStep = AddStep(Localize(ResourceStrings.aJx()), Localize(ResourceStrings.aJY()));
        // Enabled is cleared before the ping so that the check below reads only what the ping run
        // left in it; the workflow goes on only if it is true afterwards.
        probe.Enabled = false;
        // RunStepAsync catches any exception from PingHost and marks the step Failed, so a failed
        // ping does not throw here.
        await RunStepAsync(pingStep, new Func<Task<string>>(probe.PingHost), false, false);
        if (!probe.Enabled)
        {
            // Without a ping, each of the six later steps is added as Skipped so the list still
            // shows every step with a reason.
            CompleteStep(AddStep(Localize(ResourceStrings.aJy()), Localize(ResourceStrings.aJZ())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.aJz()));
            CompleteStep(AddStep(Localize(ResourceStrings.ajA()), Localize(ResourceStrings.aja())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajB()));
            CompleteStep(AddStep(Localize(ResourceStrings.ajb()), Localize(ResourceStrings.ajC())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajc()));
            CompleteStep(AddStep(Localize(ResourceStrings.ajD()), Localize(ResourceStrings.ajd())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajE()));
            CompleteStep(AddStep(Localize(ResourceStrings.aje()), Localize(ResourceStrings.ajF())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajf()));
            CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajf()));
            return;
        }

        // Without credentials both values stay null, and every remote call below receives null for
        // the user and password.
        string remoteUser = HasRemoteCredentials ? RemoteUsername : null;
        string remotePassword = HasRemoteCredentials ? RemotePassword : null;
        if (HasRemoteCredentials)
        {
            (bool ok, string detail) credentials = await CheckCredentialsAsync(HostTarget, RemoteUsername, RemotePassword);
            CompleteStep(AddStep(Localize(ResourceStrings.ajH()), Localize(ResourceStrings.ajh())), credentials.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Failed, credentials.detail);
            // Failed credentials stop the whole sequence, and the six later steps are recorded as
            // Skipped with one shared reason.
            if (!credentials.ok)
            {
                CompleteStep(AddStep(Localize(ResourceStrings.aJy()), Localize(ResourceStrings.aJZ())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajI()));
                CompleteStep(AddStep(Localize(ResourceStrings.ajA()), Localize(ResourceStrings.aja())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajI()));
                CompleteStep(AddStep(Localize(ResourceStrings.ajb()), Localize(ResourceStrings.ajC())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajI()));
                CompleteStep(AddStep(Localize(ResourceStrings.ajD()), Localize(ResourceStrings.ajd())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajI()));
                CompleteStep(AddStep(Localize(ResourceStrings.aje()), Localize(ResourceStrings.ajF())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajI()));
                CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajI()));
                return;
            }
        }
        else
        {
            CompleteStep(AddStep(Localize(ResourceStrings.ajH()), Localize(ResourceStrings.ajh())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.zz()));
        }

        // Stays false unless a host check succeeds, so with remote PowerShell checks off the host
        // probe, emulator, install and lab steps take their not-reachable or disabled paths.
        bool remoteReachable = false;
        if (EnableRemotePowerShellChecks)
        {
            (bool ok, string detail) hostCheck = await CheckRemoteHostAsync(HostTarget, remoteUser, remotePassword);
            remoteReachable = hostCheck.ok;
            // An unreachable host is recorded as Warning, not Failed, because the PowerShell step
            // below may still make it reachable.
            CompleteStep(AddStep(Localize(ResourceStrings.aJy()), Localize(ResourceStrings.aJZ())), hostCheck.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Warning, hostCheck.detail);
            // A reachable host makes the PowerShell step unnecessary, so it is recorded as
            // Skipped.
            if (remoteReachable)
            {
                CompleteStep(AddStep(Localize(ResourceStrings.ajA()), Localize(ResourceStrings.aja())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajj()));
            }
            else
            {
                (bool ok, string detail) powerShell = await CheckRemotePowerShellAsync(HostTarget, remoteUser, remotePassword);
                CompleteStep(AddStep(Localize(ResourceStrings.ajA()), Localize(ResourceStrings.aja())), powerShell.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Warning, powerShell.detail);
                if (powerShell.ok)
                {
                    // Waits five seconds after a successful PowerShell check before rechecking the
                    // host, and the outcome of that recheck becomes remoteReachable.
                    await Task.Delay(5000);
                    (bool ok, string detail) retry = await CheckRemoteHostAsync(HostTarget, remoteUser, remotePassword);
                    remoteReachable = retry.ok;
                    CompleteStep(AddStep(Localize(ResourceStrings.aji()), Localize(ResourceStrings.ajJ())), retry.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Warning, retry.detail);
                }
            }
        }
        else
        {
            CompleteStep(AddStep(Localize(ResourceStrings.aJy()), Localize(ResourceStrings.aJZ())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajK()));
            CompleteStep(AddStep(Localize(ResourceStrings.ajA()), Localize(ResourceStrings.aja())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajK()));
        }

        DockerCheckResult hostInfo;
        // A reachable host is probed over the remote path, and any other host goes through
        // ProbeHostAsync with the same credentials.
        if (remoteReachable)
        {
            hostInfo = await ProbeRemoteHostAsync(HostTarget, remoteUser, remotePassword);
        }
        else
        {
            hostInfo = await ProbeHostAsync(HostTarget, remoteUser, remotePassword);
        }
        // DetectedOs, TotalRam and FreeDisk change only on a successful probe; after a failure
        // they keep their earlier values.
        if (hostInfo.ok)
        {
            DetectedOs = hostInfo.os;
            TotalRam = hostInfo.ram;
            FreeDisk = hostInfo.disk;
        }
        CompleteStep(AddStep(Localize(ResourceStrings.ajb()), Localize(ResourceStrings.ajC())), hostInfo.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Warning, hostInfo.detail);

        // The emulator check needs both the remote checks option and a reachable host, and the
        // Skipped reason differs for each missing condition.
        if (!EnableRemotePowerShellChecks)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.ajD()), Localize(ResourceStrings.ajd())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajK()));
        }
        else if (!remoteReachable)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.ajD()), Localize(ResourceStrings.ajd())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajk()));
        }
        else
        {
            CosmosCheckResult emulator = await ResolveHostAsync(HostTarget, remoteUser, remotePassword);
            CompleteStep(AddStep(Localize(ResourceStrings.ajD()), Localize(ResourceStrings.ajd())), emulator.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Failed, emulator.detail);
        }

        // Install actions are skipped when disabled, when the host is unreachable, or when none of
        // the three auto-install options is set.
        if (!EnableRemoteInstallActions)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.aje()), Localize(ResourceStrings.ajF())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajL()));
        }
        else if (!remoteReachable)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.aje()), Localize(ResourceStrings.ajF())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajl()));
        }
        else if (!AutoInstallDockerDesktopIfMissing && !AutoInstallWslIfMissing && !AutoInstallCosmosEmulatorIfMissing)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.aje()), Localize(ResourceStrings.ajF())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajM()));
        }
        else
        {
            (bool ok, string detail) outcome = await ExecuteRemoteCheckAsync(HostTarget, AutoInstallDockerDesktopIfMissing, AutoInstallWslIfMissing, AutoInstallCosmosEmulatorIfMissing, remoteUser, remotePassword);
            string log = outcome.detail;
            // When the install result succeeds and its detail carries the host marker, the host is
            // checked again and reachability is retested; the detail from each check is appended
            // to log.
            if (outcome.ok && HasHostMarker(outcome.detail))
            {
                (bool ok, string detail) hostState = await CheckHostAsync(HostTarget, remoteUser, remotePassword);
                log = string.IsNullOrWhiteSpace(log) ? hostState.detail : log + Environment.NewLine + hostState.detail;
                if (hostState.ok)
                {
                    (bool ok, string detail) recheck = await CheckRemoteHostAsync(HostTarget, remoteUser, remotePassword);
                    remoteReachable = recheck.ok;
                    // A failed recheck prefixes its detail with a localized label so the reason
                    // stands out in the combined log.
                    log = log + Environment.NewLine + (recheck.ok ? recheck.detail : Localize(ResourceStrings.ajm()) + ResourceStrings.Bj() + recheck.detail);
                    if (!recheck.ok)
                    {
                        // A failed recheck after a successful install turns the whole step into a
                        // failure, and remoteReachable stays false, which later skips the lab
                        // step.
                        outcome = (false, log);
                    }
                }
                else
                {
                    remoteReachable = false;
                    outcome = (false, log);
                }
            }
            // The emulator state is only appended to the log when the install succeeded and the
            // host is still reachable.
            if (outcome.ok && remoteReachable)
            {
                CosmosCheckResult emulator = await ResolveHostAsync(HostTarget, remoteUser, remotePassword);
                log = log + Environment.NewLine + ResourceStrings.ajN() + Environment.NewLine + emulator.detail;
            }
            // On failure the log is shown, or outcome.detail if the log is blank, so the step
            // never ends with an empty message when a detail exists.
            CompleteStep(AddStep(Localize(ResourceStrings.aje()), Localize(ResourceStrings.ajF())), outcome.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Failed, outcome.ok ? log : (string.IsNullOrWhiteSpace(log) ? outcome.detail : log));
        }

        // The lab deploy needs install actions enabled, the core lab option set and a reachable
        // host, checked in that order, and each gate that fails records its own Skipped reason.
        if (!EnableRemoteInstallActions)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajn()));
            return;
        }
        if (!RunRemoteCoreDockerLab)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajO()));
            return;
        }
        if (!remoteReachable)
        {
            CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), LabSetupStepStatus.Skipped, Localize(ResourceStrings.ajo()));
            return;
        }

        // The bundle is created before the try block, so if creation throws there is no file to
        // delete.
        BundleResult bundle = CreateSupportBundle();
        try
        {
            if (!bundle.ok)
            {
                CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), LabSetupStepStatus.Failed, bundle.detail);
            }
            else
            {
                (bool ok, string detail) deploy = await ValidateRemoteHostAsync(HostTarget, RemoteLabRootPath, bundle.bundlePath, remoteUser, remotePassword);
                // Bundle notes come before the deploy detail, and a blank bundle detail leaves
                // only the deploy text.
                string detail = string.IsNullOrWhiteSpace(bundle.detail) ? deploy.detail : bundle.detail + Environment.NewLine + deploy.detail;
                CompleteStep(AddStep(Localize(ResourceStrings.ajG()), Localize(ResourceStrings.ajg())), deploy.ok ? LabSetupStepStatus.Passed : LabSetupStepStatus.Failed, detail);
            }
        }
        finally
        {
            // The temporary bundle file is deleted whether or not the deploy succeeded, and delete
            // errors are swallowed so cleanup never hides the step result.
            try
            {
                if (!string.IsNullOrWhiteSpace(bundle.bundlePath) && File.Exists(bundle.bundlePath))
                {
                    File.Delete(bundle.bundlePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Runs one step action, shows the step name in the summary while it runs, and turns any
    /// exception into a completed step, so nothing thrown by the action reaches the caller.
    /// </summary>
    private async Task RunStepAsync(LabSetupStepItem step, Func<Task<string>> stepAction, bool forceFailure, bool warnInsteadOfFail)
    {
        step.Status = LabSetupStepStatus.Running;
        SummaryText = LocalizeFormat(ResourceStrings.ajP(), new object[] { step.Name });
        try
        {
            string text = await stepAction();
            // With forceFailure set, the action's returned text becomes the exception message, so
            // even a successful action is recorded through the catch path below.
            if (forceFailure)
            {
                throw new InvalidOperationException(text);
            }
            CompleteStep(step, LabSetupStepStatus.Passed, text);
        }
        catch (Exception ex)
        {
            // warnInsteadOfFail decides whether an exception is recorded as Warning or as Failed.
            LabSetupStepStatus status = (warnInsteadOfFail ? LabSetupStepStatus.Warning : LabSetupStepStatus.Failed);
            CompleteStep(step, status, ex.Message);
        }
    }

    private async Task RunWorkflowAsync()
    {
        // Clears the step list and progress before each run so counts and steps from an earlier
        // run do not carry over.
        IsRunning = true;
        SummaryText = Localize(ResourceStrings.ajp());
        Steps.Clear();
        ResetProgress();
        try
        {
            // A local host target runs the local checks, and any other target runs the remote step
            // sequence.
            if (!IsLocalHostTarget)
            {
                await RunStepsAsync();
            }
            else
            {
                await RunLocalChecksAsync();
            }
            // The closing summary depends only on failedStepCount being zero; Warning and Skipped
            // steps do not choose between the two messages here.
            SummaryText = ((failedStepCount == 0) ? Localize(ResourceStrings.ajq()) : Localize(ResourceStrings.ajQ()));
        }
        finally
        {
            // IsRunning is reset in finally so an exception from either path still ends the
            // running state.
            IsRunning = false;
        }
    }
}
