namespace Developer_Environment;

/// <summary>Localization keys: each value is its key in Localization/Strings.resx.</summary>
public static class ESB
{
    public const string Msg_Error = nameof(Msg_Error);
    public const string Msg_NoResults = nameof(Msg_NoResults);
    public const string Run_CompletedWithCode = nameof(Run_CompletedWithCode);
    public const string UI_InventoryResults = nameof(UI_InventoryResults);
    public const string UI_ResultsForRunner = nameof(UI_ResultsForRunner);
}

/// <summary>Command names, log texts and the settings used to run generated artifacts.</summary>
public static class ESBConstants
{
    public const string CommandOpenRoot = "OpenRoot";
    public const string CommandOpenLog = "OpenLog";
    public const string CommandOpenArtifactFolder = "OpenArtifactFolder";
    public const string CommandRunArtifact = "RunArtifact";
    public const string CommandOpenRuntimeManager = "OpenRuntimeManager";
    public const string CommandViewResults = "ViewResults";
    public const string TraceExecuteStart = "Execute started";
    public const string TraceExecuteCompleted = "Execute completed";
    public const string TraceExecuteFinished = "Execute finished";
    public const string TraceCommandFailed = "Execute failed";
    public const string DeployableWriteModePerObject = "PerObject";

    /// <summary>The folder under an artifact's output where a run leaves its results.</summary>
    public const string VariableResults = "results";
    public const string EnvResultsDirectory = "DSE_RESULTS_DIR";
    public const string RunFailedProcessStart = "The artifact could not be started: ";
    public const string RuntimeManagerFailedProcessStart = "The runtime manager could not be started: ";

    /// <summary>Executables and command scripts run through the command shell, which closes when they end.</summary>
    public const string ExtensionExe = ".exe";
    public const string ExtensionCmd = ".cmd";
    public const string EnvComSpec = "ComSpec";
    public const string ShellCmd = "cmd.exe";
    public const string ShellArgsSilentClose = "/c \"";
    public const string ShellArgsExitClose = "\"";
}
