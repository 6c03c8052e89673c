/*
 * Holds the data shapes for generating deployable artifacts: a request with output folder, target
 * platforms, runtime identifiers, export, lease, checkpoint and retry options, a progress record
 * with a derived percentage, and a result listing generated paths and artifacts.
 */
namespace DataSourceExplorer.Services;

/// <summary>
/// Progress report for deployable generation.
/// </summary>
public sealed record DeployableGenerationProgress(int Step, int TotalSteps, string Message, string? OutputLine = null)
{
    /// <summary>
    /// Aliases Step, so Step is read as the count of finished steps.
    /// </summary>
    public int CompletedSteps => Step;
    /// <summary>
    /// Integer division truncates before clamping: step 2 of 3 gives 66, step 5 of 4 gives 100
    /// rather than 125, and a zero or negative total gives 0 instead of dividing by zero.
    /// </summary>
    public int Percent => TotalSteps <= 0 ? 0 : Math.Clamp(Step * 100 / TotalSteps, 0, 100);
}

/// <summary>
/// Deployable generation request options.
/// </summary>
public sealed class GenerateDeployablesRequest
{
    public required string OutputFolder { get; init; }
    public bool TargetWindows { get; init; }
    public bool TargetLinux { get; init; }
    public bool TargetAws { get; init; }
    public bool TargetAzure { get; init; }
    /// <summary>
    /// A single x64 identifier is only the default list; this does not enable the Windows target.
    /// </summary>
    public IReadOnlyList<string> WindowsRids { get; init; } = new List<string> { "win-x64" };
    public IReadOnlyList<string> LinuxRids { get; init; } = new List<string> { "linux-x64" };
    public bool GenerateCsv { get; init; } = true;
    public bool GenerateExcel { get; init; } = true;
    public bool IncludeConnectionStrings { get; init; }
    public int MaxRowsPerObject { get; init; } = 1000;
    public bool EnableLineageArtifacts { get; init; } = true;
    public bool EnableRunLease { get; init; } = true;
    public bool EnableResumeFromCheckpoint { get; init; }
    public int TransientRetryCount { get; init; } = 3;
    public int TransientRetryDelayMs { get; init; } = 1000;
    /// <summary>
    /// Name lookups ignore case, but a dictionary supplied through init keeps its own comparer.
    /// </summary>
    public Dictionary<string, string> ConnectionStringsByName { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public DeployableDestinationRouteDefinition? DestinationRoute { get; init; }
}

/// <summary>
/// Individual deployable artifact.
/// </summary>
public sealed class DeployableGenerationArtifact
{
    public required string DisplayName { get; init; }
    public required string OutputPath { get; init; }
    public string? LaunchPath { get; init; }
    public string? ManagerPath { get; init; }
}

/// <summary>
/// Generation result.
/// </summary>
public sealed class DeployableGenerationResult
{
    public required string RootPath { get; init; }
    public required string ReadmePath { get; init; }
    public required string PreflightLogPath { get; init; }
    public required string SchemaCatalogPath { get; init; }
    public required IReadOnlyList<string> Steps { get; init; }
    public required IReadOnlyList<DeployableGenerationArtifact> Artifacts { get; init; }
}
