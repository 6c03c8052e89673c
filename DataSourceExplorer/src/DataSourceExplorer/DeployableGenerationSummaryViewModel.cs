/*
 * Presents the outcome of a deployable generation run in a WPF window: the root folder, the
 * preflight log, the step messages and one row per produced artifact. The constructor copies the
 * result into observable collections once and wires the commands. Their can-execute predicates
 * check that the relevant row, folder or file exists. Artifact commands take the artifact row as
 * their parameter and do one of four things: open its output folder, launch it with a
 * results-directory environment variable, start its runtime manager, or show its result files in a
 * modal window. Failures surface as message boxes, marshalled to the UI dispatcher when they occur
 * off the UI thread.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataSourceExplorer.Services;
using Developer_Environment;

namespace DataSourceExplorer;

public sealed class DeployableGenerationSummaryViewModel : ViewModelBase
{
    public string RootPath { get; }

    public string LogPath { get; }

    public ObservableCollection<string> Steps { get; } = new();
    public ObservableCollection<DeployableGenerationArtifactViewModel> Artifacts { get; } = new();

    public ICommand OpenRootCommand { get; }
    public ICommand OpenLogCommand { get; }
    public ICommand OpenArtifactFolderCommand { get; }
    public ICommand RunArtifactCommand { get; }
    public ICommand OpenRuntimeManagerCommand { get; }
    public ICommand ViewResultsCommand { get; }

    /// <summary>
    /// Takes a snapshot: items are copied one by one into new collections, so later changes to the
    /// result's Steps or Artifacts are not reflected here.
    /// </summary>
    public DeployableGenerationSummaryViewModel(DeployableGenerationResult result)
    {
        RootPath = result.RootPath;
        LogPath = result.PreflightLogPath;
        foreach (var step in result.Steps)
            Steps.Add(step);
        foreach (var artifact in result.Artifacts)
            Artifacts.Add(new DeployableGenerationArtifactViewModel
            {
                DisplayName = artifact.DisplayName,
                OutputPath = artifact.OutputPath,
                LaunchPath = artifact.LaunchPath,
                ManagerPath = artifact.ManagerPath
            });
        // These two commands act on RootPath and LogPath, and their predicates disable them while
        // the folder or file is absent.
        OpenRootCommand = new RelayCommand(RunRoot, CanRunRoot, ESBConstants.CommandOpenRoot);
        OpenLogCommand = new RelayCommand(RunLog, CanRunLog, ESBConstants.CommandOpenLog);
        OpenArtifactFolderCommand = new RelayCommand<DeployableGenerationArtifactViewModel>(
            value => OpenFolder(value?.OutputPath),
            value => value is not null && Directory.Exists(value.OutputPath),
            ESBConstants.CommandOpenArtifactFolder);
        // The returned task is discarded, so the command returns at once. Errors from the run are
        // reported inside RunArtifactAsync rather than by the command wrapper.
        RunArtifactCommand = new RelayCommand<DeployableGenerationArtifactViewModel>(
            value => _ = RunArtifactAsync(value),
            value => value is not null && value.CanRunNow,
            ESBConstants.CommandRunArtifact);
        OpenRuntimeManagerCommand = new RelayCommand<DeployableGenerationArtifactViewModel>(
            value => OpenRuntimeManager(value),
            value => value is not null && value.CanOpenRuntimeManager,
            ESBConstants.CommandOpenRuntimeManager);
        ViewResultsCommand = new RelayCommand<DeployableGenerationArtifactViewModel>(
            value => OpenResults(value),
            value => value is not null,
            ESBConstants.CommandViewResults);
    }

    /// <summary>
    /// With shell execution the folder opens in its default handler. Blank or missing paths are
    /// silently ignored.
    /// </summary>
    private static void OpenFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    private static void OpenFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    /// <summary>
    /// A null output path is treated as empty, so the result is just the results folder name,
    /// relative to the current directory. For example, C:\out becomes C:\out joined with that name.
    /// </summary>
    private static string GetResultsDirectory(string outputPath)
        => Path.Combine(outputPath ?? string.Empty, ESBConstants.VariableResults);

    /// <summary>
    /// Runs the artifact to completion without blocking the UI. It starts the process with the
    /// output folder as working directory and waits for it to exit. A non-zero exit code or any
    /// exception is reported in an error box.
    /// </summary>
    private static async Task RunArtifactAsync(DeployableGenerationArtifactViewModel artifact)
    {
        if (artifact is null || string.IsNullOrWhiteSpace(artifact.LaunchPath) || !File.Exists(artifact.LaunchPath)) return;

        try
        {
            var launchPath = artifact.LaunchPath;
            var resultsDirectory = GetResultsDirectory(artifact.OutputPath);
            var startInfo = CreateProcessStartInfo(launchPath, artifact.OutputPath);
            // Tells the launched process where to write its results, which is the same folder
            // OpenResults later reads. Setting Environment works only because
            // CreateProcessStartInfo leaves UseShellExecute false.
            startInfo.Environment[ESBConstants.EnvResultsDirectory] = resultsDirectory;
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException(ESBConstants.RunFailedProcessStart + launchPath);
            // ConfigureAwait(false) lets the continuation resume off the UI thread, so the message
            // boxes below go through the application dispatcher. When there is no current
            // application, nothing is shown.
            await process.WaitForExitAsync().ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null)
                {
                    _ = await dispatcher.InvokeAsync(() => MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance[ESB.Run_CompletedWithCode], process.ExitCode),
                        LocalizationManager.Instance[ESB.Msg_Error], MessageBoxButton.OK, MessageBoxImage.Error));
                }
            }
            else
            {
                AppLog.Info(nameof(DeployableGenerationSummaryViewModel), "Run completed successfully.", artifact.DisplayName);
            }
        }
        catch (Exception exception)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                _ = await dispatcher.InvokeAsync(() => MessageBox.Show(exception.Message, LocalizationManager.Instance[ESB.Msg_Error], MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }
    }

    /// <summary>
    /// Starts the manager detached: the Process object is disposed right away without waiting,
    /// which releases the handle but leaves the manager running. A null return from Process.Start
    /// throws, and RelayCommand&lt;T&gt;.Execute turns that into an error box.
    /// </summary>
    private static void OpenRuntimeManager(DeployableGenerationArtifactViewModel? artifact)
    {
        if (artifact is null || string.IsNullOrWhiteSpace(artifact.ManagerPath) || !File.Exists(artifact.ManagerPath)) return;

        using var process = Process.Start(CreateProcessStartInfo(artifact.ManagerPath, artifact.OutputPath))
            ?? throw new InvalidOperationException(ESBConstants.RuntimeManagerFailedProcessStart + artifact.ManagerPath);
    }

    /// <summary>
    /// Paths ending in either extension constant run through the interpreter named by the
    /// EnvComSpec environment variable, or the shell fallback constant. For these, the path is
    /// wrapped between the two shell argument constants. Any other path is started directly.
    /// UseShellExecute stays false so callers can set environment variables, and CreateNoWindow
    /// false keeps a console window.
    /// </summary>
    private static ProcessStartInfo CreateProcessStartInfo(string path, string? workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = false
        };

        if (path.EndsWith(ESBConstants.ExtensionExe, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(ESBConstants.ExtensionCmd, StringComparison.OrdinalIgnoreCase))
        {
            startInfo.FileName = Environment.GetEnvironmentVariable(ESBConstants.EnvComSpec) ?? ESBConstants.ShellCmd;
            startInfo.Arguments = ESBConstants.ShellArgsSilentClose + path + ESBConstants.ShellArgsExitClose;
        }
        else
        {
            startInfo.FileName = path;
        }

        return startInfo;
    }

    /// <summary>
    /// Shows the same informational message in two cases: the results folder does not exist, or the
    /// results view model finds no files in it. The modal window opens only otherwise.
    /// </summary>
    private static void OpenResults(DeployableGenerationArtifactViewModel? artifact)
    {
        if (artifact is null) return;
        var resultsDir = GetResultsDirectory(artifact.OutputPath);
        if (!Directory.Exists(resultsDir))
        {
            MessageBox.Show(LocalizationManager.Instance[ESB.Msg_NoResults], LocalizationManager.Instance[ESB.UI_InventoryResults], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var detached = new DeployableRunResultsViewModel(resultsDir, string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance[ESB.UI_ResultsForRunner], artifact.DisplayName));
        if (detached.Files.Count == 0)
        {
            MessageBox.Show(LocalizationManager.Instance[ESB.Msg_NoResults], LocalizationManager.Instance[ESB.UI_InventoryResults], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var view = new DataSourceExplorer.Views.DeployableRunResultsWindow();
        // The active window is preferred as owner so the dialog belongs to the window the user is
        // working in. MainWindow is the fallback when no window is active.
        view.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive)
                     ?? Application.Current?.MainWindow;
        view.DataContext = detached;
        view.ShowDialog();
    }

    private void RunRoot()
        => OpenFolder(RootPath);

    /// <summary>
    /// Checked each time CanExecute is queried, so the result reflects the folder's existence at
    /// that moment rather than at construction.
    /// </summary>
    private bool CanRunRoot()
        => Directory.Exists(RootPath);

    private void RunLog()
        => OpenFile(LogPath);

    private bool CanRunLog()
        => File.Exists(LogPath);
}
