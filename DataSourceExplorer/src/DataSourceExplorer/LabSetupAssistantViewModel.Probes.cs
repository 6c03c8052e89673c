/*
 * Implements the checks behind the lab checklist. Each check returns its detail text in a
 * Task<string> and signals failure by throwing InvalidOperationException. RunCheckStepAsync relies
 * on that to offer an install and then retry. Local tools run through RunCommandAsync, which
 * reports a missing program or a timeout as exit code -1 instead of throwing. Remote work builds
 * PowerShell scripts that RunPowerShellAsync encodes and runs, and Outcome or the result records
 * turn each ProcessResult into a pass flag with a detail line.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace DataSourceExplorer;

/// <summary>
/// The lab checklist's probes. Local steps ask this machine (its OS, memory, disk, WSL, Docker and
/// the Cosmos DB emulator); remote steps run Windows PowerShell remoting (WinRM) against the host,
/// with the credentials handed over on standard input, never on the command line. A tool that is
/// not there makes its step fail with a message saying so.
/// </summary>
public sealed partial class LabSetupAssistantViewModel
{
    /// <summary>
    /// These are 8 GiB and 20 GiB in bytes, which FormatGigabytes shows as "8.0 GB" and "20.0 GB".
    /// </summary>
    private const long MinimumRamBytes = 8L * 1024 * 1024 * 1024;
    private const long MinimumFreeDiskBytes = 20L * 1024 * 1024 * 1024;
    /// <summary>
    /// This is the default limit for remote scripts; the install, restart and deploy calls pass
    /// longer ones.
    /// </summary>
    private const int RemoteTimeoutMs = 120_000;
    private const int CosmosEmulatorPort = 8081;

    internal sealed record BundleResult(bool ok, string detail, string bundlePath);

    /// <summary>
    /// Holds the OS, memory and free-space texts exactly as the remote script formats them; they
    /// are empty when the probe failed.
    /// </summary>
    internal sealed record DockerCheckResult(bool ok, string os, string ram, string disk, string detail);

    internal sealed record CosmosCheckResult(bool ok, string detail);

    internal sealed class ProcessResult
    {
        public int ExitCode { get; init; }
        public string StdOut { get; init; } = string.Empty;
        public string StdErr { get; init; } = string.Empty;
        public bool Succeeded => ExitCode == 0;
        /// <summary>
        /// Takes standard output first on success and standard error first on failure, so a failing
        /// tool's error message wins over its normal output.
        /// </summary>
        public string Text => FirstNonEmptyLine(Succeeded ? [StdOut, StdErr] : [StdErr, StdOut]);
    }

    /// <summary>The first checklist step: whether the host answers a ping. Enabled tells the later steps.</summary>
    private sealed class PingProbe
    {
        /// <summary>
        /// Must be set before PingHost is called, because it is dereferenced without a null check.
        /// </summary>
        public LabSetupAssistantViewModel? Owner { get; set; }
        public bool Enabled { get; set; }

        public async Task<string> PingHost()
        {
            var host = Owner!.HostTarget;
            // Enabled is stored before the throw, so it reads false after a failed check as well
            // as true after a passing one.
            Enabled = await Owner.IsPortAvailableAsync(host, 2000);
            return Enabled ? $"{host} answers ping." : throw new InvalidOperationException($"{host} does not answer ping.");
        }
    }

    // ----- command guards -----

    private bool IsIdle() => !IsRunning;

    /// <summary>
    /// A remote test needs no run in progress, a remote host target and credentials.
    /// </summary>
    private bool CanRunRemoteTest() => !IsRunning && IsRemoteHostTarget && HasRemoteCredentials;

    /// <summary>
    /// Becomes true as soon as either the user name or the password has text.
    /// </summary>
    private bool CanUseRemoteCredentials() => !IsRunning && (!string.IsNullOrEmpty(RemoteUsername) || !string.IsNullOrEmpty(RemotePassword));

    private async Task TestRemoteCredentialsAsync()
    {
        var (ok, detail) = await CheckCredentialsAsync(HostTarget, RemoteUsername, RemotePassword);
        RemoteCredentialTestStatus = detail;
        // The brush is kept as a resource key name chosen from the pass flag.
        RemoteCredentialTestBrush = ok ? "PassBrush" : "FailBrush";
    }

    // ----- local checks -----

    private Task<string> ResolveStatusText() =>
        Task.FromResult($"{Environment.MachineName}: {RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}, {Environment.ProcessorCount} processors.");

    private Task<string> ValidateRamAsync()
    {
        var total = GetTotalRamBytes();
        // A shortfall throws with both sizes in the message, for example "6.0 GB of memory; the
        // lab needs 8.0 GB.".
        return total >= MinimumRamBytes
            ? Task.FromResult($"{FormatGigabytes(total)} of memory.")
            : throw new InvalidOperationException($"{FormatGigabytes(total)} of memory; the lab needs {FormatGigabytes(MinimumRamBytes)}.");
    }

    private Task<string> ValidateDiskAsync()
    {
        var free = GetFreeDiskBytes();
        return free >= MinimumFreeDiskBytes
            ? Task.FromResult($"{FormatGigabytes(free)} free.")
            : throw new InvalidOperationException($"{FormatGigabytes(free)} free; the lab needs {FormatGigabytes(MinimumFreeDiskBytes)}.");
    }

    /// <summary>WSL 2 and Docker Desktop need Windows 10 version 2004 (build 19041) or later.</summary>
    private Task<string> ValidateOsAsync() =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)
            ? Task.FromResult(RuntimeInformation.OSDescription)
            : throw new InvalidOperationException($"{RuntimeInformation.OSDescription}: the lab needs Windows 10 version 2004 (build 19041) or later.");

    private async Task<string> CheckToolInstalled()
    {
        // Only the exit code decides here; FindFirstMatchingLine checks the version line itself.
        var result = await RunCommandAsync("wsl.exe --status", string.Empty, 30_000);
        return result.Succeeded ? "WSL is installed." : throw new InvalidOperationException("WSL is not available: " + result.Text);
    }

    private async Task<string> CheckRuntimeAvailable()
    {
        // Asking for the server version makes the check fail when the CLI is present but the
        // engine behind it does not answer.
        var result = await RunCommandAsync("docker version --format {{.Server.Version}}", string.Empty, 30_000);
        return result.Succeeded ? "Docker engine " + result.Text : throw new InvalidOperationException("Docker is not running: " + result.Text);
    }

    private static Task<string> CheckRequiredComponent()
    {
        // Only the executable's presence is checked; ProbeLocalService checks whether the emulator
        // is listening.
        var emulator = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Azure Cosmos DB Emulator", "Microsoft.Azure.Cosmos.Emulator.exe");
        return File.Exists(emulator)
            ? Task.FromResult("Cosmos DB emulator: " + emulator)
            : throw new InvalidOperationException("The Cosmos DB emulator is not installed.");
    }

    private async Task<string> ReadVersionFromTool()
    {
        var result = await RunCommandAsync("docker compose version --short", string.Empty, 30_000);
        return result.Succeeded ? "Docker Compose " + result.Text : throw new InvalidOperationException("Docker Compose is not available: " + result.Text);
    }

    private async Task<string> ReadToolOutput()
    {
        var result = await RunCommandAsync("docker info --format {{.OSType}}/{{.Architecture}}", string.Empty, 30_000);
        return result.Succeeded ? "Docker runs " + result.Text + " containers." : throw new InvalidOperationException("Docker gives no engine information: " + result.Text);
    }

    /// <summary>The installs of the checklist go through winget.</summary>
    private async Task<string> RunInstallStep()
    {
        var result = await RunCommandAsync("winget --version", string.Empty, 30_000);
        return result.Succeeded ? "winget " + result.Text : throw new InvalidOperationException("winget is not available: " + result.Text);
    }

    private async Task<string> FindFirstMatchingLine()
    {
        var result = await RunCommandAsync("wsl.exe --status", string.Empty, 30_000);
        // NUL characters are removed before the output is split into lines. A line such as
        // "Default Version: 2" passes; one ending in 1 leaves line null, which throws.
        var line = result.StdOut.Replace("\0", string.Empty).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Default Version", StringComparison.OrdinalIgnoreCase) && l.EndsWith('2'));
        return line ?? throw new InvalidOperationException("WSL 2 is not the default version: " + result.Text);
    }

    private static Task<string> FindInstalledFolder()
    {
        var root = FindLabRoot();
        return root is null
            ? throw new InvalidOperationException("No lab folder was found beside the program or the current folder.")
            : Task.FromResult("Lab folder: " + root);
    }

    private static async Task<string> ProbeLocalService()
    {
        using var client = new TcpClient();
        try
        {
            // WaitAsync bounds the connect attempt to 3 s. Its TimeoutException and a refused
            // connection's SocketException both become the not-running message, while any other
            // exception propagates.
            await client.ConnectAsync("127.0.0.1", CosmosEmulatorPort).WaitAsync(TimeSpan.FromSeconds(3));
            return $"The Cosmos DB emulator listens on port {CosmosEmulatorPort}.";
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            throw new InvalidOperationException($"Nothing listens on port {CosmosEmulatorPort}: the Cosmos DB emulator is not running.");
        }
    }

    private static Task<string> CheckConfigFiles()
    {
        var root = FindLabRoot();
        // Both the folder search and IsValidLabRoot must succeed.
        return root is not null && IsValidLabRoot(root)
            ? Task.FromResult("The lab's content and configuration files are in place.")
            : throw new InvalidOperationException("The lab folder or its configuration files are missing.");
    }

    /// <summary>
    /// A check with an optional install: a missing tool is installed (install command, then the
    /// check again) when auto-install is on; otherwise the step fails, or warns, naming the install.
    /// </summary>
    private async Task RunCheckStepAsync(string name, string description, Func<Task<string>> check, bool autoInstall, (string FileName, string Arguments) install, string installLabel, bool warnInsteadOfFail)
    {
        var step = AddStep(name, description);
        await RunStepAsync(step, async () =>
        {
            try
            {
                return await check();
            }
            catch (InvalidOperationException missing) when (autoInstall)
            {
                // The install runs with a 30-minute limit. FileName and Arguments are joined here
                // and split again by RunCommandAsync, so a file name containing spaces needs its
                // own quotes.
                var installed = await RunCommandAsync(install.FileName + " " + install.Arguments, string.Empty, 30 * 60_000);
                // A failed install fails the step with the check's message, the install label and
                // the installer's first output line.
                if (!installed.Succeeded) throw new InvalidOperationException($"{missing.Message} {installLabel}: {installed.Text}");
                // The check runs again after the install. If it still throws, the catch below does
                // not take it, because a catch clause never handles an exception thrown from
                // another catch of the same try.
                return installLabel + ": " + await check();
            }
            catch (InvalidOperationException missing)
            {
                // Without auto-install the message gains the install label, so the failed step
                // names what to install.
                throw new InvalidOperationException($"{missing.Message} {installLabel}");
            }
        }, false, warnInsteadOfFail);
    }

    // ----- host facts -----

    private static long GetTotalRamBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>
    /// On Windows this is the drive of the system directory, so C:\Windows\System32 gives C:\;
    /// elsewhere it is the root file system. AvailableFreeSpace counts the space open to the
    /// current user.
    /// </summary>
    private static long GetFreeDiskBytes() =>
        new DriveInfo(Path.GetPathRoot(OperatingSystem.IsWindows() ? Environment.SystemDirectory : "/")!).AvailableFreeSpace;

    /// <summary>
    /// Uses binary gigabytes with one decimal in the invariant culture, so 8589934592 bytes gives
    /// "8.0 GB".
    /// </summary>
    private static string FormatGigabytes(long bytes) => (bytes / (1024d * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";

    /// <summary>
    /// Splits every text into lines, removes NUL characters and blank lines, and returns the first
    /// line left, or an empty string when none is.
    /// </summary>
    private static string FirstNonEmptyLine(IEnumerable<string?> texts) =>
        texts.SelectMany(t => (t ?? string.Empty).Split('\n')).Select(l => l.Replace("\0", string.Empty).Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;

    private static IEnumerable<string> EnumerateParentDirectories(string start)
    {
        // Yields the start folder's full path first, then each parent in turn up to the root.
        for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            yield return directory.FullName;
    }

    // ----- processes and remote PowerShell -----

    /// <summary>
    /// Runs a command line (program, then its arguments) with the input written to its standard
    /// input. A program that is not there, or a run past the timeout, gives exit code -1.
    /// </summary>
    private static async Task<ProcessResult> RunCommandAsync(string commandLine, string input, int timeoutMs)
    {
        var line = commandLine.Trim();
        // A leading quote splits after the closing quote; otherwise the split is at the first
        // space, so "wsl.exe --status" gives file "wsl.exe" and arguments "--status". An unclosed
        // quote or a line with no space makes the whole line the file name.
        var split = line.StartsWith('"') ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
        var (fileName, arguments) = split <= 0 ? (line, string.Empty) : (line[..split].Trim('"'), line[split..].Trim());
        // UseShellExecute must be false for redirection to work. The command also bypasses any
        // shell, so no shell quoting or expansion applies.
        var start = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            using var process = Process.Start(start)!;
            // The input is written and the stream closed before waiting, so a program that reads
            // standard input to its end sees end of input instead of blocking.
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
            // Both reads start before the wait, so a child that fills a pipe buffer is drained
            // rather than stalled until the timeout.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(timeoutMs);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // On timeout the whole process tree is killed and any partial output is discarded.
                process.Kill(entireProcessTree: true);
                return new ProcessResult { ExitCode = -1, StdErr = $"{fileName} did not finish within {timeoutMs / 1000} s." };
            }

            return new ProcessResult { ExitCode = process.ExitCode, StdOut = await stdout, StdErr = await stderr };
        }
        catch (Win32Exception)
        {
            return new ProcessResult { ExitCode = -1, StdErr = $"{fileName} was not found on this machine." };
        }
    }

    /// <summary>The credential lines a remote script reads from standard input: user (DOMAIN\user), password.</summary>
    private static string BuildCredentialPayload(string? user, string? password, string? domain)
    {
        // No user means no payload, which matches RunPowerShellAsync's script: it then reads
        // nothing from standard input.
        if (string.IsNullOrWhiteSpace(user)) return string.Empty;
        // A domain is prefixed unless the user already names one, so "admin" with "LAB" gives
        // "LAB\admin". RunPowerShellAsync passes no domain, so there the user goes through as
        // given.
        var account = string.IsNullOrWhiteSpace(domain) || user.Contains('\\') ? user : domain + "\\" + user;
        return account + "\n" + password + "\n";
    }

    /// <summary>
    /// Runs a Windows PowerShell script (passed encoded, so no quoting reaches the command line).
    /// With credentials, the script gets $cred built from the lines on standard input.
    /// </summary>
    private static Task<ProcessResult> RunPowerShellAsync(string script, string? user, string? password, int timeoutMs = RemoteTimeoutMs)
    {
        // The two ReadLine calls consume BuildCredentialPayload's two lines in order, and both
        // sides test the user the same way, so script and input stay in step. An empty $credArgs
        // splatted into a command adds no parameters, so that command runs as the current user.
        var prefix = string.IsNullOrWhiteSpace(user)
            ? "$cred = $null; $credArgs = @{}\n"
            : "$u = [Console]::In.ReadLine(); $p = ConvertTo-SecureString ([Console]::In.ReadLine()) -AsPlainText -Force\n"
              + "$cred = New-Object System.Management.Automation.PSCredential($u, $p); $credArgs = @{ Credential = $cred }\n";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode provides.
        // Setting 'Stop' makes non-terminating errors end the script, so they reach the exit code.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'\n" + prefix + script));
        return RunCommandAsync("powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
            BuildCredentialPayload(user, password, null), timeoutMs);
    }

    /// <summary>
    /// Produces a PowerShell single-quoted literal with no variable expansion, so "a'b" becomes
    /// 'a''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// On success the trimmed output is appended to the message, such as the computer name after
    /// the colon; on failure the detail is the first error line.
    /// </summary>
    private static (bool ok, string detail) Outcome(ProcessResult result, string success) =>
        result.Succeeded ? (true, string.IsNullOrWhiteSpace(result.StdOut) ? success : success + " " + result.StdOut.Trim()) : (false, result.Text);

    /// <summary>
    /// Test-WSMan with Negotiate checks that WinRM answers and accepts the account; its output is
    /// discarded, so only the exit code matters.
    /// </summary>
    private static async Task<(bool ok, string detail)> CheckCredentialsAsync(string host, string? user, string? password) =>
        Outcome(await RunPowerShellAsync($"Test-WSMan -ComputerName {Quote(host)} -Authentication Negotiate @credArgs | Out-Null", user, password),
            $"The credentials are accepted by {host}.");

    private static async Task<(bool ok, string detail)> CheckRemoteHostAsync(string host, string? user, string? password) =>
        Outcome(await RunPowerShellAsync($"Invoke-Command -ComputerName {Quote(host)} @credArgs -ScriptBlock {{ $env:COMPUTERNAME }}", user, password),
            $"PowerShell remoting to {host} works:");

    /// <summary>Turns PowerShell remoting on at the host through WMI (DCOM), for the retry that follows.</summary>
    private static async Task<(bool ok, string detail)> CheckRemotePowerShellAsync(string host, string? user, string? password) =>
        Outcome(await RunPowerShellAsync(
            $"$s = New-CimSession -ComputerName {Quote(host)} @credArgs -SessionOption (New-CimSessionOption -Protocol Dcom)\n"
            + "$r = Invoke-CimMethod -CimSession $s -ClassName Win32_Process -MethodName Create -Arguments @{ CommandLine = 'powershell.exe -NoProfile -Command Enable-PSRemoting -Force -SkipNetworkProfileCheck' }\n"
            + "if ($r.ReturnValue -ne 0) { throw \"Enabling remoting failed ($($r.ReturnValue)).\" }", user, password),
            $"PowerShell remoting is being turned on at {host}.");

    /// <summary>
    /// Needs $s from the session script that precedes it. It prints one line of the form "caption
    /// version|memory GB|free GB". TotalVisibleMemorySize is in kilobytes, so dividing by 1MB gives
    /// gigabytes (16777216 gives 16); FreeSpace is in bytes and is divided by 1GB.
    /// </summary>
    private const string HostFactsScript =
        "$os = Get-CimInstance Win32_OperatingSystem -CimSession $s; $d = Get-CimInstance Win32_LogicalDisk -CimSession $s -Filter \"DeviceID='C:'\"\n"
        + "\"$($os.Caption) $($os.Version)|$([math]::Round($os.TotalVisibleMemorySize/1MB,1)) GB|$([math]::Round($d.FreeSpace/1GB,1)) GB\"";

    private static async Task<DockerCheckResult> ProbeFactsAsync(string sessionScript, string? user, string? password)
    {
        // The session script defines $s for HostFactsScript, which is why the two are joined with
        // a newline.
        var result = await RunPowerShellAsync(sessionScript + "\n" + HostFactsScript, user, password);
        var parts = result.StdOut.Trim().Split('|');
        // Exactly three parts are required, so an OS caption that itself contained '|' would fail
        // the probe.
        return result.Succeeded && parts.Length == 3
            ? new DockerCheckResult(true, parts[0], parts[1], parts[2], $"{parts[0]}, {parts[1]} memory, {parts[2]} free on C:.")
            : new DockerCheckResult(false, string.Empty, string.Empty, string.Empty, result.Text);
    }

    /// <summary>
    /// Opens the CIM session over the default WinRM transport; ProbeHostAsync differs only by the
    /// DCOM option.
    /// </summary>
    private static Task<DockerCheckResult> ProbeRemoteHostAsync(string host, string? user, string? password) =>
        ProbeFactsAsync($"$s = New-CimSession -ComputerName {Quote(host)} @credArgs", user, password);

    /// <summary>The same facts over DCOM, for a host whose PowerShell remoting does not answer.</summary>
    private static Task<DockerCheckResult> ProbeHostAsync(string host, string? user, string? password) =>
        ProbeFactsAsync($"$s = New-CimSession -ComputerName {Quote(host)} @credArgs -SessionOption (New-CimSessionOption -Protocol Dcom)", user, password);

    private static async Task<CosmosCheckResult> ResolveHostAsync(string host, string? user, string? password)
    {
        // Runs inside Invoke-Command at the host. Any throw in the block fails the run and its
        // message becomes the detail through result.Text; on success the block's last string is
        // the detail.
        var result = await RunPowerShellAsync(
            $"Invoke-Command -ComputerName {Quote(host)} @credArgs -ScriptBlock {{\n"
            + "  $exe = Join-Path $env:ProgramFiles 'Azure Cosmos DB Emulator\\Microsoft.Azure.Cosmos.Emulator.exe'\n"
            + "  if (-not (Test-Path $exe)) { throw 'The Cosmos DB emulator is not installed.' }\n"
            + $"  if (-not (Test-NetConnection localhost -Port {CosmosEmulatorPort} -InformationLevel Quiet)) {{ throw 'The Cosmos DB emulator is installed but not running.' }}\n"
            + "  'The Cosmos DB emulator is installed and running.' }", user, password);
        return new CosmosCheckResult(result.Succeeded, result.Succeeded ? result.StdOut.Trim() : result.Text);
    }

    /// <summary>
    /// Installs the chosen missing tools at the host with winget (WSL with wsl --install). When an
    /// install asks for a restart, the detail carries the host marker, and the restart follows.
    /// </summary>
    private static async Task<(bool ok, string detail)> ExecuteRemoteCheckAsync(string host, bool docker, bool wsl, bool cosmos, string? user, string? password)
    {
        // Only the chosen tools get a line, and each line installs only when its tool is missing.
        var steps = new StringBuilder();
        // WSL counts as missing when wsl.exe is absent or wsl --status exits non-zero. The WSL and
        // Docker installs set $restart; the emulator install does not.
        if (wsl) steps.AppendLine("if (-not (Get-Command wsl.exe -ErrorAction SilentlyContinue) -or $(wsl.exe --status | Out-Null; $LASTEXITCODE) -ne 0) { wsl.exe --install --no-distribution; $restart = $true }");
        if (docker) steps.AppendLine("if (-not (Get-Command docker -ErrorAction SilentlyContinue)) { winget install -e --id Docker.DockerDesktop --accept-package-agreements --accept-source-agreements --silent; $restart = $true }");
        if (cosmos) steps.AppendLine("if (-not (Test-Path (Join-Path $env:ProgramFiles 'Azure Cosmos DB Emulator'))) { winget install -e --id Microsoft.Azure.CosmosEmulator --accept-package-agreements --accept-source-agreements --silent }");
        // AppendLine ends every step with a newline, so the closing if starts on its own line.
        // With no tool chosen, the block only prints 'Installed.'. The one-hour limit allows for
        // the downloads.
        var result = await RunPowerShellAsync(
            $"Invoke-Command -ComputerName {Quote(host)} @credArgs -ScriptBlock {{ $restart = $false\n{steps}if ($restart) {{ {Quote(Localization.ResourceStrings.aAF())} }} else {{ 'Installed.' }} }}",
            user, password, 60 * 60_000);
        // The detail is the whole trimmed output, so installer text can come before the final
        // line.
        return result.Succeeded ? (true, result.StdOut.Trim()) : (false, result.Text);
    }

    /// <summary>Restarts the host and waits until PowerShell answers there again.</summary>
    private static async Task<(bool ok, string detail)> CheckHostAsync(string host, string? user, string? password) =>
        Outcome(await RunPowerShellAsync($"Restart-Computer -ComputerName {Quote(host)} @credArgs -Force -Wait -For PowerShell -Timeout 900", user, password, 20 * 60_000),
            $"{host} restarted.");

    /// <summary>Copies the support bundle to the lab folder at the host, unpacks it and starts the core Docker lab there.</summary>
    private static async Task<(bool ok, string detail)> ValidateRemoteHostAsync(string host, string remoteRoot, string bundlePath, string? user, string? password) =>
        Outcome(await RunPowerShellAsync(
            $"$session = New-PSSession -ComputerName {Quote(host)} @credArgs\n"
            + $"Invoke-Command -Session $session -ScriptBlock {{ New-Item -ItemType Directory -Force -Path {Quote(remoteRoot)} | Out-Null }}\n"
            + $"Copy-Item -ToSession $session -Path {Quote(bundlePath)} -Destination {Quote(remoteRoot)}\n"
            + $"Invoke-Command -Session $session -ScriptBlock {{ Set-Location {Quote(remoteRoot)}; Expand-Archive -Force -Path {Quote(Path.GetFileName(bundlePath))} -DestinationPath .\n"
            + "  $compose = Get-ChildItem -Recurse -Filter docker-compose.yml | Select-Object -First 1\n"
            + "  if (-not $compose) { throw 'The lab has no docker-compose.yml.' }\n"
            + "  Set-Location $compose.DirectoryName; $out = docker compose up -d 2>&1 | Out-String; if ($LASTEXITCODE -ne 0) { throw \"docker compose up failed: $out\" } }\n"
            + "Remove-PSSession $session", user, password, 30 * 60_000),
            $"The lab was deployed to {remoteRoot} at {host} and its core Docker lab started.");
}
