/*
 * Holds the bindable state for a workflow that checks and prepares either this machine or a remote
 * host: the host target, remote credentials, install options and three commands whose can-execute
 * state is refreshed whenever credentials, host or running state change. The HostTarget value
 * decides local versus remote mode, and that mode drives the host, condition and machine summaries
 * that RefreshHostSummary produces. A run fills Steps through AddStep and settles each item
 * through CompleteStep, and the counters these two keep feed ProgressPercent and ProgressText.
 * CreateSupportBundle finds a lab directory by walking up from the app and working directories,
 * picks an output folder on a drive with enough free space, and zips the directory there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Input;

namespace DataSourceExplorer;
/// LabSetupAssistantViewModel 类型负责当前模块中的相关数据与行为。
public sealed partial class LabSetupAssistantViewModel : ViewModelBase
{
    /// 执行环境向导的命令。
    private readonly ICommand runWorkflowCommand;

    /// 测试远程凭据的命令。
    private readonly ICommand testRemoteCredentialsCommand;

    /// 清除远程凭据的命令。
    private readonly ICommand clearRemoteCredentialsCommand;

    /// 运行环境准备步骤。
    private readonly ObservableCollection<LabSetupStepItem> steps = new();

    /// 主机目标，支持 localhost 或远程主机名 / IP。
    private string hostTarget = Localization.ResourceStrings.KI();

    /// 远程主机账号。
    private string remoteUsername = Localization.ResourceStrings.ag();

    /// 远程主机密码。
    private string remotePassword = Localization.ResourceStrings.ag();

    /// 当前远程凭据的测试状态摘要。
    private string remoteCredentialTestStatus = string.Empty;

    /// 当前远程凭据测试状态颜色。
    private string remoteCredentialTestBrush = Localization.ResourceStrings.zD();

    /// 是否执行远程 PowerShell 检查。
    private bool enableRemotePowerShellChecks = true;

    /// 是否允许执行远程安装/启停动作。
    private bool enableRemoteInstallActions;

    /// 是否自动安装缺失的 Docker Desktop。
    private bool autoInstallDockerDesktopIfMissing;

    /// 是否自动安装缺失的 Cosmos Emulator。
    private bool autoInstallCosmosEmulatorIfMissing;

    /// 是否自动安装缺失的 WSL。
    private bool autoInstallWslIfMissing;

    /// 是否继续执行 CoreDockerLab 初始化。
    private bool runRemoteCoreDockerLab = true;

    /// 远程主机已有 CoreDockerLab 代码目录。
    private string remoteLabRootPath = Localization.ResourceStrings.zd();

    /// 当前是否正在执行环境向导任务。
    private bool isRunning;

    /// 完成检查总数。
    private int processedStepCount;

    /// 全部检查项数量。
    private int totalStepCount;

    /// 已通过检查数。
    private int passedStepCount;

    /// 失败检查数。
    private int failedStepCount;

    /// 跳过检查数。
    private int skippedStepCount;

    /// 工作流总摘要。
    private string summaryText = Localization.ResourceStrings.ag();

    /// 主机路由摘要。
    private string hostSummary = Localization.ResourceStrings.ag();

    /// 当前条件摘要。
    private string conditionSummary = Localization.ResourceStrings.ag();

    /// 检测到的操作系统。
    private string detectedOs = Localization.ResourceStrings.Gr();

    /// 可用内存。
    private string totalRam = Localization.ResourceStrings.Gr();

    /// 可用磁盘。
    private string freeDisk = Localization.ResourceStrings.Gr();

    /// 指南要求摘要。
    private string guideRequirements = Localization.ResourceStrings.ag();

    /// <summary>
    /// Steps is one readonly collection for the object's lifetime; AddStep appends to it and
    /// ResetProgress leaves it untouched, so items left from an earlier run still count toward the
    /// total.
    /// </summary>
    public ObservableCollection<LabSetupStepItem> Steps => steps;

    /// 执行环境向导的异步命令。
    public ICommand RunWorkflowCommand => runWorkflowCommand;

    public ICommand TestRemoteCredentialsNowCommand => testRemoteCredentialsCommand;

    public ICommand ClearRemoteCredentialsCommand => clearRemoteCredentialsCommand;

    public LabSetupAssistantViewModel()
    {
        // The commands are built before any property is assigned, so the RaiseCanExecuteChanged
        // calls made by the setters below reach real command objects; IsIdle, CanRunRemoteTest and
        // CanUseRemoteCredentials decide when each may run.
        runWorkflowCommand = new AsyncRelayCommand(RunWorkflowAsync, IsIdle, Localization.ResourceStrings.zE());
        testRemoteCredentialsCommand = new AsyncRelayCommand(TestRemoteCredentialsAsync, CanRunRemoteTest, Localization.ResourceStrings.ze());
        clearRemoteCredentialsCommand = new RelayCommand(ClearRemoteCredentials, CanUseRemoteCredentials, Localization.ResourceStrings.zF());

        // This value equals the field's initial value, so if Set reports no change the setter's
        // side effects are skipped, which is why RefreshHostSummary is called explicitly below.
        HostTarget = Localization.ResourceStrings.KI();
        // This turns the Docker Desktop option on even though its field starts as false; every
        // other option here is assigned the same value its field already holds.
        AutoInstallDockerDesktopIfMissing = true;
        AutoInstallCosmosEmulatorIfMissing = false;
        AutoInstallWslIfMissing = false;
        RunRemoteCoreDockerLab = true;
        RemoteLabRootPath = Localization.ResourceStrings.zd();
        EnableRemotePowerShellChecks = true;
        EnableRemoteInstallActions = false;
        RefreshHostSummary();
        SummaryText = Localize(Localization.ResourceStrings.zf());
    }

    /// <summary>
    /// Resource string calls supply a key that is looked up in the shared LocalizationManager;
    /// resource values used without Localize go into the text as they are.
    /// </summary>
    private static string Localize(string key) => LocalizationManager.Instance[key];

    /// <summary>
    /// The localized value is used as a composite format string, so its placeholders are filled
    /// from args, and a mismatch between placeholders and args makes string.Format throw.
    /// </summary>
    private static string LocalizeFormat(string key, params object[] args)
        => string.Format(LocalizationManager.Instance[key], args);

    public string HostTarget
    {
        get => hostTarget;
        set
        {
            // Null or whitespace input falls back to the default host value and anything else is
            // trimmed, so padded and unpadded spellings of one host compare equal in Set and raise
            // no second change.
            if (Set(ref hostTarget, string.IsNullOrWhiteSpace(value) ? Localization.ResourceStrings.KI() : value.Trim(), Localization.ResourceStrings.zG()))
            {
                // These notifications and the command refresh run only when the stored value
                // really changed, since several read-only properties of this class derive from
                // HostTarget.
                Raise(Localization.ResourceStrings.zg());
                Raise(Localization.ResourceStrings.zH());
                Raise(Localization.ResourceStrings.zh());
                Raise(Localization.ResourceStrings.zI());
                Raise(Localization.ResourceStrings.zi());
                RefreshCommandStates();
                // Switching to a local target discards any earlier remote credential test result
                // and resets the brush to the value its field starts with.
                if (IsLocalHostTarget)
                {
                    RemoteCredentialTestStatus = string.Empty;
                    RemoteCredentialTestBrush = Localization.ResourceStrings.zD();
                }
                // RefreshHostSummary runs last so it reads the new value of IsLocalHostTarget.
                RefreshHostSummary();
            }
        }
    }

    /// <summary>
    /// Local means empty, whitespace, one of the fixed local names or this machine's name; every
    /// other value is treated as remote.
    /// </summary>
    public bool IsLocalHostTarget => IsLocalHostName(HostTarget);

    public bool IsRemoteHostTarget => !IsLocalHostTarget;

    public string RemoteUsername
    {
        get => remoteUsername;
        set
        {
            // Usernames are trimmed and null becomes empty; a change raises two dependent
            // notifications and re-evaluates command availability, because HasRemoteCredentials
            // reads this value.
            if (Set(ref remoteUsername, value?.Trim() ?? string.Empty, Localization.ResourceStrings.zJ()))
            {
                Raise(Localization.ResourceStrings.zj());
                Raise(Localization.ResourceStrings.zK());
                RefreshCommandStates();
            }
        }
    }

    public string RemotePassword
    {
        get => remotePassword;
        set
        {
            // Unlike the username, the password is stored untrimmed, so leading or trailing spaces
            // stay part of it.
            if (Set(ref remotePassword, value ?? string.Empty, Localization.ResourceStrings.zk()))
            {
                Raise(Localization.ResourceStrings.zj());
                Raise(Localization.ResourceStrings.zK());
                RefreshCommandStates();
            }
        }
    }

    /// <summary>
    /// The username must contain a non-whitespace character, while any non-empty password counts,
    /// so a password of a single space still qualifies.
    /// </summary>
    public bool HasRemoteCredentials
        => !string.IsNullOrWhiteSpace(RemoteUsername)
        && !string.IsNullOrEmpty(RemotePassword);

    /// <summary>
    /// With username "ops" and any password set, the summary is the localized format with "ops"
    /// inserted; with either one missing, a fixed localized message is shown instead.
    /// </summary>
    public string RemoteCredentialModeSummary
        => HasRemoteCredentials
            ? LocalizeFormat(Localization.ResourceStrings.zl(), RemoteUsername)
            : Localize(Localization.ResourceStrings.zL());

    public string RemoteCredentialTestStatus
    {
        get => remoteCredentialTestStatus;
        // Only this class writes the status, and each real change raises one further notification
        // for a dependent property.
        private set
        {
            if (Set(ref remoteCredentialTestStatus, value, Localization.ResourceStrings.zM()))
            {
                Raise(Localization.ResourceStrings.zm());
            }
        }
    }

    /// <summary>
    /// A whitespace-only status counts as no status.
    /// </summary>
    public bool HasRemoteCredentialTestStatus => !string.IsNullOrWhiteSpace(RemoteCredentialTestStatus);

    public string RemoteCredentialTestBrush
    {
        get => remoteCredentialTestBrush;
        private set => Set(ref remoteCredentialTestBrush, value, Localization.ResourceStrings.zN());
    }

    public bool EnableRemotePowerShellChecks
    {
        get => enableRemotePowerShellChecks;
        set => Set(ref enableRemotePowerShellChecks, value, Localization.ResourceStrings.zn());
    }

    public bool EnableRemoteInstallActions
    {
        get => enableRemoteInstallActions;
        set
        {
            // Changing this raises the same dependent notification that the HostTarget setter
            // raises, since CanEditInstallOptions reads both values.
            if (Set(ref enableRemoteInstallActions, value, Localization.ResourceStrings.zO()))
            {
                Raise(Localization.ResourceStrings.zh());
            }
        }
    }

    /// <summary>
    /// Install options are editable for any local target, and for a remote target only once
    /// EnableRemoteInstallActions is set.
    /// </summary>
    public bool CanEditInstallOptions => IsLocalHostTarget || EnableRemoteInstallActions;

    /// <summary>
    /// Title and hint have no backing field; each read picks one of two localized texts by target
    /// kind.
    /// </summary>
    public string OptionalActionsTitle
        => IsLocalHostTarget
            ? Localize(Localization.ResourceStrings.zP())
            : Localize(Localization.ResourceStrings.zo());

    public string OptionalActionsHint
        => IsLocalHostTarget
            ? Localize(Localization.ResourceStrings.zQ())
            : Localize(Localization.ResourceStrings.zp());

    public bool AutoInstallDockerDesktopIfMissing
    {
        get => autoInstallDockerDesktopIfMissing;
        set => Set(ref autoInstallDockerDesktopIfMissing, value, Localization.ResourceStrings.zq());
    }

    public bool AutoInstallCosmosEmulatorIfMissing
    {
        get => autoInstallCosmosEmulatorIfMissing;
        set => Set(ref autoInstallCosmosEmulatorIfMissing, value, Localization.ResourceStrings.zR());
    }

    public bool AutoInstallWslIfMissing
    {
        get => autoInstallWslIfMissing;
        set => Set(ref autoInstallWslIfMissing, value, Localization.ResourceStrings.zr());
    }

    public bool RunRemoteCoreDockerLab
    {
        get => runRemoteCoreDockerLab;
        set => Set(ref runRemoteCoreDockerLab, value, Localization.ResourceStrings.zS());
    }

    public string RemoteLabRootPath
    {
        get => remoteLabRootPath;
        // Every assignment goes through NormalizeRootPath, so clearing the value restores the
        // default path instead of storing an empty string.
        set => Set(ref remoteLabRootPath, NormalizeRootPath(value), Localization.ResourceStrings.zs());
    }

    public bool IsRunning
    {
        get => isRunning;
        private set
        {
            // A change in running state re-evaluates all three commands, the workflow command
            // directly and the credential commands through RefreshCommandStates, and raises the
            // two notifications shared with the step methods because ProgressText reads IsRunning.
            if (Set(ref isRunning, value, Localization.ResourceStrings.zT()))
            {
                Raise(Localization.ResourceStrings.Wl());
                Raise(Localization.ResourceStrings.WM());
                Raise(Localization.ResourceStrings.zt());
                (RunWorkflowCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                RefreshCommandStates();
            }
        }
    }

    public bool IsNotRunning => !IsRunning;

    public string SummaryText
    {
        get => summaryText;
        private set => Set(ref summaryText, value, Localization.ResourceStrings.Wm());
    }

    public string HostSummary
    {
        get => hostSummary;
        private set => Set(ref hostSummary, value, Localization.ResourceStrings.zU());
    }

    public string ConditionSummary
    {
        get => conditionSummary;
        private set => Set(ref conditionSummary, value, Localization.ResourceStrings.zu());
    }

    public string DetectedOs
    {
        get => detectedOs;
        private set => Set(ref detectedOs, value, Localization.ResourceStrings.zV());
    }

    public string TotalRam
    {
        get => totalRam;
        private set => Set(ref totalRam, value, Localization.ResourceStrings.zv());
    }

    public string FreeDisk
    {
        get => freeDisk;
        private set => Set(ref freeDisk, value, Localization.ResourceStrings.zW());
    }

    public string GuideRequirements
    {
        get => guideRequirements;
        private set => Set(ref guideRequirements, value, Localization.ResourceStrings.zw());
    }

    /// <summary>
    /// Processed over total, rounded with Math.Round's default to-even rule: 3 of 8 gives 37.5 and
    /// shows 38, 1 of 8 gives 12.5 and shows 12; no steps gives 0.
    /// </summary>
    public double ProgressPercent
        => totalStepCount <= 0 ? 0 : Math.Round(processedStepCount * 100.0 / totalStepCount, 0);

    /// <summary>
    /// Before any step exists the text depends on IsRunning; afterwards it shows processed over
    /// total, then passed and failed counts, and adds the skipped count only above zero, so 5 of 8
    /// with 4 passed, 1 failed and none skipped has no skipped part.
    /// </summary>
    public string ProgressText
        => totalStepCount <= 0
            ? (IsRunning ? Localize(Localization.ResourceStrings.zZ()) : Localization.ResourceStrings.zy())
            : $"{processedStepCount}{Localization.ResourceStrings.IP()}{totalStepCount}{Localization.ResourceStrings.KH()}{passedStepCount}{Localization.ResourceStrings.Bj()}{Localize(Localization.ResourceStrings.zX())}"
              + $"{Localization.ResourceStrings.KH()}{failedStepCount}{Localization.ResourceStrings.Bj()}{Localize(Localization.ResourceStrings.zx())}"
              + (skippedStepCount <= 0
                  ? Localization.ResourceStrings.ag()
                  : $"{Localization.ResourceStrings.KH()}{skippedStepCount}{Localization.ResourceStrings.Bj()}{Localize(Localization.ResourceStrings.zY())}");

    /// <summary>
    /// Both casts use as with a null-conditional call, so a command of another type is simply not
    /// notified.
    /// </summary>
    private void RefreshCommandStates()
    {
        (TestRemoteCredentialsNowCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ClearRemoteCredentialsCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Both values go through their setters so notifications and command states follow, then the
    /// test status becomes one of two localized messages chosen by HasRemoteCredentials, with the
    /// username inserted when present.
    /// </summary>
    public void ApplyRemoteCredentials(string? username, string? password)
    {
        RemoteUsername = username?.Trim() ?? string.Empty;
        RemotePassword = password ?? string.Empty;
        RemoteCredentialTestStatus = HasRemoteCredentials
            ? LocalizeFormat(Localization.ResourceStrings.aAA(), RemoteUsername)
            : Localize(Localization.ResourceStrings.zz());
        RemoteCredentialTestBrush = Localization.ResourceStrings.zD();
    }

    /// <summary>
    /// Emptying both values goes through the setters, so dependent notifications and command states
    /// update; the status gets a localized message and the brush its starting value.
    /// </summary>
    private void ClearRemoteCredentials()
    {
        RemoteUsername = string.Empty;
        RemotePassword = string.Empty;
        RemoteCredentialTestStatus = Localize(Localization.ResourceStrings.aAa());
        RemoteCredentialTestBrush = Localization.ResourceStrings.zD();
    }

    /// <summary>
    /// Only the counters return to zero; the same two notifications as in AddStep and CompleteStep
    /// are raised so bound views drop the old numbers.
    /// </summary>
    private void ResetProgress()
    {
        processedStepCount = 0;
        totalStepCount = 0;
        passedStepCount = 0;
        failedStepCount = 0;
        skippedStepCount = 0;
        Raise(Localization.ResourceStrings.Wl());
        Raise(Localization.ResourceStrings.WM());
    }

    private void RefreshHostSummary()
    {
        // Machine facts are read only for a local target; a remote target gets one placeholder
        // text for all three, since nothing is queried on the remote host here.
        if (IsLocalHostTarget)
        {
            HostSummary = Localize(Localization.ResourceStrings.aAB());
            ConditionSummary = Localize(Localization.ResourceStrings.aAb());
            GuideRequirements = Localize(Localization.ResourceStrings.aAC());
            // Any failure while reading OS, RAM or disk falls back to the plain OS version string
            // and a single localized text for both RAM and disk.
            try
            {
                DetectedOs = $"{Environment.OSVersion.Platform}{Localization.ResourceStrings.dB()}{Environment.OSVersion.VersionString}{Localization.ResourceStrings.De()}";
                TotalRam = FormatGigabytes(GetTotalRamBytes());
                FreeDisk = FormatGigabytes(GetFreeDiskBytes());
            }
            catch
            {
                DetectedOs = Environment.OSVersion.VersionString;
                TotalRam = Localize(Localization.ResourceStrings.aAc());
                FreeDisk = Localize(Localization.ResourceStrings.aAc());
            }
            return;
        }

        // The remote summary embeds the host target through a format string, and the guide
        // requirements text uses the same key as the local branch.
        HostSummary = LocalizeFormat(Localization.ResourceStrings.aAD(), HostTarget);
        ConditionSummary = Localize(Localization.ResourceStrings.aAd());
        GuideRequirements = Localize(Localization.ResourceStrings.aAC());
        DetectedOs = Localize(Localization.ResourceStrings.aAE());
        TotalRam = Localize(Localization.ResourceStrings.aAE());
        FreeDisk = Localize(Localization.ResourceStrings.aAE());
    }

    /// <summary>
    /// New steps start Pending, and the total is re-read from Steps.Count rather than incremented,
    /// so after each add it equals the collection size.
    /// </summary>
    private LabSetupStepItem AddStep(string name, string description)
    {
        var step = new LabSetupStepItem
        {
            Name = name,
            Description = description,
            Status = LabSetupStepStatus.Pending
        };
        Steps.Add(step);
        totalStepCount = Steps.Count;
        Raise(Localization.ResourceStrings.Wl());
        Raise(Localization.ResourceStrings.WM());
        return step;
    }

    /// <summary>
    /// processedStepCount rises on every call whatever the status, while the passed, failed and
    /// skipped counters rise only for their own status, so statuses Passed, Failed and Pending give
    /// processed 3, passed 1, failed 1, skipped 0; a step completed twice counts twice.
    /// </summary>
    private void CompleteStep(LabSetupStepItem step, LabSetupStepStatus status, string detail)
    {
        step.Status = status;
        step.Detail = detail;
        processedStepCount++;
        if (status == LabSetupStepStatus.Passed)
        {
            passedStepCount++;
        }
        else if (status == LabSetupStepStatus.Failed)
        {
            failedStepCount++;
        }
        else if (status == LabSetupStepStatus.Skipped)
        {
            skippedStepCount++;
        }

        Raise(Localization.ResourceStrings.Wl());
        Raise(Localization.ResourceStrings.WM());
    }

    /// <summary>
    /// Null or whitespace counts as local, matching the HostTarget fallback; other input is trimmed
    /// and compared case-insensitively with four fixed names and Environment.MachineName.
    /// </summary>
    private static bool IsLocalHostName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim();
        return string.Equals(normalized, Localization.ResourceStrings.KI(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, Localization.ResourceStrings.dC(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, Localization.ResourceStrings.Lk(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, Localization.ResourceStrings.nA(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or whitespace becomes a fixed resource label; any other value, padding included, is
    /// returned untouched.
    /// </summary>
    private static string OrDefaultLabel(string? value)
        => string.IsNullOrWhiteSpace(value) ? Localization.ResourceStrings.aAe() : value;

    /// <summary>
    /// True only when the value contains the resource marker text anywhere, matched
    /// case-insensitively.
    /// </summary>
    private static bool HasHostMarker(string? value)
        => !string.IsNullOrWhiteSpace(value)
        && value.IndexOf(Localization.ResourceStrings.aAF(), StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Null becomes empty before trimming, and an empty result falls back to the default root path
    /// the field starts with.
    /// </summary>
    private static string NormalizeRootPath(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? Localization.ResourceStrings.zd() : normalized;
    }

    /// 将实验室目录打包为 zip 支持包，并选择空间足够的输出目录。
    private static BundleResult CreateSupportBundle()
    {
        // Every failure is returned as a BundleResult with false and an empty path instead of
        // being thrown; IOException messages get an extra suffix that the general catch does not
        // add.
        try
        {
            var labRoot = FindLabRoot();
            if (string.IsNullOrWhiteSpace(labRoot) || !Directory.Exists(labRoot))
            {
                return new BundleResult(false, Localize(Localization.ResourceStrings.aAf()), string.Empty);
            }

            // The source size sets how much free space ChooseBundleFolder demands; if sizing fails
            // it is 0 and only the fixed margin is required.
            var sourceBytes = ComputeDirectorySize(labRoot);
            // When no candidate drive has room, spaceNote carries the required size and each
            // checked drive, and it is appended to the failure message.
            var bundleFolder = ChooseBundleFolder(labRoot, sourceBytes, out var spaceNote);
            if (string.IsNullOrWhiteSpace(bundleFolder))
            {
                return new BundleResult(
                    false,
                    Localize(Localization.ResourceStrings.aAG()) + Localization.ResourceStrings.aAg() + spaceNote,
                    string.Empty);
            }

            Directory.CreateDirectory(bundleFolder);
            // A new Guid in the file name keeps repeated bundles in one folder from colliding,
            // since CreateFromDirectory fails when the target file already exists.
            var bundlePath = Path.Combine(
                bundleFolder,
                Localization.ResourceStrings.aAH()
                + Guid.NewGuid().ToString(Localization.ResourceStrings.Dy())
                + Localization.ResourceStrings.aAh());
            // includeBaseDirectory is true, so the archive holds the lab folder itself as its
            // top-level entry rather than only its contents.
            ZipFile.CreateFromDirectory(labRoot, bundlePath, CompressionLevel.Optimal, true);
            var detail = LocalizeFormat(Localization.ResourceStrings.aAI(), labRoot);
            // The note from a successful choice names the chosen folder with the required and
            // available sizes and goes on its own line.
            if (!string.IsNullOrWhiteSpace(spaceNote))
            {
                detail = detail + Environment.NewLine + spaceNote;
            }

            return new BundleResult(true, detail, bundlePath);
        }
        catch (IOException ex)
        {
            return new BundleResult(
                false,
                Localize(Localization.ResourceStrings.aAG())
                + Localization.ResourceStrings.Bj()
                + FirstNonEmptyLine(new[] { ex.Message })
                + Localization.ResourceStrings.aAi(),
                string.Empty);
        }
        catch (Exception ex)
        {
            return new BundleResult(
                false,
                Localize(Localization.ResourceStrings.aAG())
                + Localization.ResourceStrings.Bj()
                + FirstNonEmptyLine(new[] { ex.Message }),
                string.Empty);
        }
    }

    /// <summary>
    /// Sums the length of each file under the directory, recursively, matching the resource search
    /// pattern; any error during enumeration, such as an inaccessible subfolder, makes the result 0
    /// rather than a partial sum.
    /// </summary>
    private static long ComputeDirectorySize(string directory)
    {
        try
        {
            return Directory
                .EnumerateFiles(directory, Localization.ResourceStrings.nC(), SearchOption.AllDirectories)
                .Select(file => new FileInfo(file).Length)
                .Sum();
        }
        catch
        {
            return 0L;
        }
    }

    private static string? ChooseBundleFolder(string labRoot, long sourceBytes, out string spaceNote)
    {
        // Required space is the larger of source plus 536870912 bytes (512 MiB) and twice the
        // source: 100,000,000 bytes needs 636,870,912, 1,000,000,000 needs 2,000,000,000, and a
        // source of 0 needs 536870912.
        var requiredBytes = Math.Max(sourceBytes + 536870912L, sourceBytes * 2L);
        var candidates = new List<string>();
        // Candidates in order of preference: a subfolder beside the lab root, the same subfolder
        // under the app base directory and under the working directory, then the temp path.
        var parent = Directory.GetParent(labRoot)?.FullName;
        if (!string.IsNullOrWhiteSpace(parent))
        {
            candidates.Add(Path.Combine(parent, Localization.ResourceStrings.aAJ()));
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, Localization.ResourceStrings.aAJ()));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, Localization.ResourceStrings.aAJ()));
        candidates.Add(Path.GetTempPath());

        var checkedDrives = new List<string>();
        // Duplicates are removed by raw string before GetFullPath, so two spellings of one folder
        // can both be tried.
        foreach (var candidate in candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var fullPath = Path.GetFullPath(candidate);
                var volumeRoot = Path.GetPathRoot(fullPath);
                if (string.IsNullOrWhiteSpace(volumeRoot))
                {
                    continue;
                }

                // Only free space on the candidate's volume is checked, not whether the folder can
                // be written; each checked volume is recorded, so one volume can appear more than
                // once in the note.
                var drive = new DriveInfo(volumeRoot);
                checkedDrives.Add(volumeRoot + Localization.ResourceStrings.aAj() + FormatByteSize(drive.AvailableFreeSpace));
                // The first candidate whose volume meets requiredBytes is chosen and later
                // candidates are not examined.
                if (drive.AvailableFreeSpace >= requiredBytes)
                {
                    spaceNote = $"{Localization.ResourceStrings.aAK()}{fullPath}{Localization.ResourceStrings.aAk()}{FormatByteSize(requiredBytes)}{Localization.ResourceStrings.aAL()}{FormatByteSize(drive.AvailableFreeSpace)}{Localization.ResourceStrings.Nc()}";
                    return fullPath;
                }
            }
            catch
            {
                // 无法访问的候选目录直接跳过。
            }
        }

        // Reached only when no candidate qualified; the note lists the required size followed by
        // every recorded volume and its free space.
        spaceNote = Localization.ResourceStrings.aAl()
            + FormatByteSize(requiredBytes)
            + Localization.ResourceStrings.aAM()
            + string.Join(Localization.ResourceStrings.aAm(), checkedDrives);
        return null;
    }

    /// <summary>
    /// Units step by 1024: 1536 bytes is 1.5 in the KiB branch, 3,221,225,472 bytes is 3 in the GiB
    /// branch, and anything under 1024 is printed as whole bytes; the three fractional branches
    /// share one resource format string.
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        if (bytes >= 1024d * 1024d * 1024d)
        {
            return (bytes / (1024d * 1024d * 1024d)).ToString(Localization.ResourceStrings.aAN()) + Localization.ResourceStrings.aAn();
        }

        if (bytes >= 1024d * 1024d)
        {
            return (bytes / (1024d * 1024d)).ToString(Localization.ResourceStrings.aAN()) + Localization.ResourceStrings.aAO();
        }

        if (bytes >= 1024d)
        {
            return (bytes / 1024d).ToString(Localization.ResourceStrings.aAN()) + Localization.ResourceStrings.JW();
        }

        return $"{bytes}{Localization.ResourceStrings.aAo()}";
    }

    /// <summary>
    /// Walks the directories from EnumerateParentDirectories for the app base directory first and
    /// the working directory second, adding two candidate paths per directory, so matches near the
    /// app base take priority.
    /// </summary>
    private static string? FindLabRoot()
    {
        var candidates = new List<string>();
        foreach (var directory in EnumerateParentDirectories(AppContext.BaseDirectory)
            .Concat(EnumerateParentDirectories(Environment.CurrentDirectory)))
        {
            candidates.Add(Path.Combine(directory, Localization.ResourceStrings.aAP()));
            candidates.Add(Path.Combine(directory, Localization.ResourceStrings.qO(), Localization.ResourceStrings.aAP()));
        }

        // Case-insensitive Distinct drops repeats where the two directory chains overlap; null
        // means no candidate passed IsValidLabRoot.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IsValidLabRoot(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// A lab root must exist, contain a content subfolder holding two specific files, and have one
    /// specific file directly inside it; any missing piece rejects it.
    /// </summary>
    private static bool IsValidLabRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return false;
        }

        var contentDirectory = Path.Combine(path, Localization.ResourceStrings.aAp());
        return Directory.Exists(contentDirectory)
            && File.Exists(Path.Combine(contentDirectory, Localization.ResourceStrings.aAQ()))
            && File.Exists(Path.Combine(contentDirectory, Localization.ResourceStrings.aAq()))
            && File.Exists(Path.Combine(path, Localization.ResourceStrings.aAR()));
    }
}
