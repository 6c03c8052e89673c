/*
 * Runs the lab setup assistant's checklist and checks each step's status. Local runs are compared
 * with this machine's memory, disk and tools, and a host that cannot be resolved stops the remote
 * checklist after its first step. A fake wsl.exe placed ahead on PATH controls what WSL reports.
 * The lab guide test checks its English fallback and the mapping of culture folders.
 */
using Localization;

namespace DataSourceExplorer.App.Tests;

/// <summary>
/// The lab checklist on this machine. Step names are hidden strings, so steps are found by the
/// accessors the view model names them with.
/// </summary>
public class LabSetupAssistantTests
{
    /// <summary>
    /// HostTarget is set only for a remote run; awaiting the command means every step has finished
    /// on return.
    /// </summary>
    private static async Task<LabSetupAssistantViewModel> RunAsync(string? host = null)
    {
        var vm = new LabSetupAssistantViewModel();
        if (host is not null) vm.HostTarget = host;
        await ((AsyncRelayCommand)vm.RunWorkflowCommand).ExecuteAsync();
        return vm;
    }

    [Fact]
    public async Task The_local_checklist_runs_every_step_to_a_status_computed_from_this_machine()
    {
        var vm = await RunAsync();
        // The local checklist has 14 steps, and none may still be pending or running once the
        // command completes.
        Assert.Equal(14, vm.Steps.Count);
        Assert.All(vm.Steps, s => Assert.NotEqual(LabSetupStepStatus.Pending, s.Status));
        Assert.All(vm.Steps, s => Assert.NotEqual(LabSetupStepStatus.Running, s.Status));
        LabSetupStepStatus StatusOf(string name) => vm.Steps.Single(s => s.Name == name).Status;

        // 8 GiB is 8 × 1024³ = 8,589,934,592 bytes; the expected status comes from the same figure
        // on this machine.
        var enoughMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >= 8L * 1024 * 1024 * 1024;
        Assert.Equal(enoughMemory ? LabSetupStepStatus.Passed : LabSetupStepStatus.Failed, StatusOf(ResourceStrings.aJg()));
        // 20 GiB of free space on the root drive, worked out the same way.
        var enoughDisk = new DriveInfo("/").AvailableFreeSpace >= 20L * 1024 * 1024 * 1024;
        Assert.Equal(enoughDisk ? LabSetupStepStatus.Passed : LabSetupStepStatus.Failed, StatusOf(ResourceStrings.aJh()));
        // This machine is no Windows host and has no WSL.
        Assert.Equal(LabSetupStepStatus.Failed, StatusOf(ResourceStrings.aJi()));
        var wsl = vm.Steps.Single(s => s.Name == ResourceStrings.aJj());
        Assert.Equal(LabSetupStepStatus.Failed, wsl.Status);
        Assert.Contains("wsl.exe was not found", wsl.Detail);
        Assert.Equal(LabSetupStepStatus.Passed, StatusOf(ResourceStrings.aJf()));
    }

    [Fact]
    public async Task A_remote_host_that_does_not_answer_stops_the_workflow_after_the_ping()
    {
        // The .invalid top-level domain is reserved and never resolves, so the first step, the
        // ping, fails.
        var vm = await RunAsync("host.invalid");
        Assert.Equal([ResourceStrings.aJx(), ResourceStrings.aJy(), ResourceStrings.ajA(), ResourceStrings.ajb(), ResourceStrings.ajD(), ResourceStrings.aje(), ResourceStrings.ajG()],
            vm.Steps.Select(s => s.Name));
        Assert.Equal(LabSetupStepStatus.Failed, vm.Steps[0].Status);
        // The remote checklist has 7 steps, and every one after the first is skipped.
        Assert.All(vm.Steps.Skip(1), s => Assert.Equal(LabSetupStepStatus.Skipped, s.Status));
    }

    [Fact]
    public async Task WSL_2_is_the_default_only_when_the_default_version_line_says_so()
    {
        // A wsl.exe ahead on the path answers --status as WSL does when version 1 is the default.
        var bin = Directory.CreateTempSubdirectory("dse-wsl").FullName;
        var wsl = Path.Combine(bin, "wsl.exe");
        // A shell script named wsl.exe that prints a status with Default Version: 1.
        File.WriteAllText(wsl, "#!/bin/sh\nprintf 'Default Distribution: Ubuntu\\nDefault Version: 1\\n\\nKernel version: 5.10.102.1\\n'\n");
        // Without the execute bit the script could not be run.
        File.SetUnixFileMode(wsl, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder makes this script the first wsl.exe found; PATH is process-wide,
        // hence the restore in finally.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var vm = await RunAsync();
            // wsl.exe is found, so that step passes, while the WSL 2 default step fails on version
            // 1.
            Assert.Equal(LabSetupStepStatus.Passed, vm.Steps.Single(s => s.Name == ResourceStrings.aJj()).Status);
            Assert.Equal(LabSetupStepStatus.Failed, vm.Steps.Single(s => s.Name == ResourceStrings.aJr()).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void Clear_credentials_is_offered_once_a_username_or_a_password_is_entered()
    {
        var vm = new LabSetupAssistantViewModel { RemoteUsername = "", RemotePassword = "" };
        // With both fields empty there is nothing to clear.
        Assert.False(vm.ClearRemoteCredentialsCommand.CanExecute(null));
        vm.RemotePassword = "secret";
        Assert.True(vm.ClearRemoteCredentialsCommand.CanExecute(null));
    }
}

public class LabGuideTests
{
    [Fact]
    public void The_lab_guide_is_read_in_English_where_the_language_has_no_translation()
    {
        var guide = new LabGuideViewModel();
        // Dispose runs in finally even when an assertion fails.
        guide.Initialize();
        try
        {
            Assert.Equal("Data Source Explorer lab guide", guide.DocumentTitle);
            Assert.EndsWith(Path.Combine("Docs", "lab-guide", "en", "README.md"), guide.SourcePath);
            Assert.Contains("PowerShell remoting", guide.MarkdownText);
            // Portuguese from Portugal maps to the pt-BR folder.
            Assert.Equal("pt-BR", Services.LabGuideContentService.NormalizeCultureFolder("pt-PT"));
        }
        finally
        {
            guide.Dispose();
        }
    }
}
