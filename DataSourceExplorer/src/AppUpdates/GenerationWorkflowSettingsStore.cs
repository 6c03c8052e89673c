using System.Text.Json;

namespace AppUpdates;

/// <summary>
/// Persisted generation settings.
/// </summary>
internal sealed class GenerationSettings
{
    /// <summary>
    /// Gets or sets the schema version for forward compatibility.
    /// </summary>
    public int Version { get; set; } = 5;

    /// <summary>
    /// Gets or sets the UTC timestamp when these settings were saved.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets a value indicating whether this profile should apply a saved output target.
    /// </summary>
    public bool UseSavedOutputTarget { get; set; }

    /// <summary>
    /// Gets or sets the selected output target Id to apply this run.
    /// </summary>
    public string SelectedOutputTargetId { get; set; }

    /// <summary>
    /// Gets or sets the last activated output target Id.
    /// </summary>
    public string ActiveSelectedOutputTargetId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Windows is selected.
    /// </summary>
    public bool TargetWindows { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether Linux is selected.
    /// </summary>
    public bool TargetLinux { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether AWS is selected.
    /// </summary>
    public bool TargetAws { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Azure is selected.
    /// </summary>
    public bool TargetAzure { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Windows x64 is selected.
    /// </summary>
    public bool RidWinX64 { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether Windows ARM64 is selected.
    /// </summary>
    public bool RidWinArm64 { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Linux x64 is selected.
    /// </summary>
    public bool RidLinuxX64 { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether Linux ARM64 is selected.
    /// </summary>
    public bool RidLinuxArm64 { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether CSV generation is enabled.
    /// </summary>
    public bool GenerateCsv { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether Excel generation is enabled.
    /// </summary>
    public bool GenerateExcel { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether connection strings are included in generated projects.
    /// </summary>
    public bool IncludeConnectionStrings { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether lineage artifacts are enabled.
    /// </summary>
    public bool EnableLineageArtifacts { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether run-lease support is enabled.
    /// </summary>
    public bool EnableRunLease { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether checkpoint resume is enabled.
    /// </summary>
    public bool EnableResumeFromCheckpoint { get; set; }

    /// <summary>
    /// Gets or sets transient retry count.
    /// </summary>
    public int TransientRetryCount { get; set; } = 3;

    /// <summary>
    /// Gets or sets transient retry delay in milliseconds.
    /// </summary>
    public int TransientRetryDelayMs { get; set; } = 1000;

    /// <summary>
    /// Gets or sets the output folder.
    /// </summary>
    public string OutputFolder { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets max rows per object.
    /// </summary>
    public int MaxRowsPerObject { get; set; } = 1000;

    /// <summary>
    /// Gets or sets selected targets summary.
    /// </summary>
    public List<OutputTarget> SelectedTargets { get; set; } = [];

    /// <summary>
    /// Gets or sets a value indicating whether the generated Desktop opens with a persisted destination.
    /// </summary>
    public bool DestinationRoutingEnabled { get; set; }

    /// <summary>
    /// Gets or sets the persisted destination database system.
    /// </summary>
    public string DestinationTargetSystem { get; set; }

    /// <summary>
    /// Gets or sets the persisted destination database parameter mode.
    /// </summary>
    public string DestinationWriteMode { get; set; } = Localization.ResourceStrings.DefaultDestinationWriteMode();

    /// <summary>
    /// Gets or sets the persisted destination database instance name.
    /// </summary>
    public string DestinationInstanceName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination host.
    /// </summary>
    public string DestinationHost { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination port.
    /// </summary>
    public string DestinationPort { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination database or existing Fabric warehouse name.
    /// </summary>
    public string DestinationDatabase { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination connection string.
    /// </summary>
    public string DestinationConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination connection string in machine-protected form.
    /// </summary>
    public string DestinationConnectionStringProtected { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination username.
    /// </summary>
    public string DestinationUsername { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the persisted destination password in machine-protected form.
    /// </summary>
    public string DestinationPasswordProtected { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination object names supplied through the preset file keyed by target id.
    /// </summary>
    public Dictionary<string, string> DestinationObjectNamesByTargetId { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets destination object types detected by the generator keyed by target id.
    /// </summary>
    public Dictionary<string, string> DestinationObjectTypesByTargetId { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets a value indicating whether generated Desktop should deploy after generation.
    /// </summary>
    public bool DeployAfterGeneration { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Windows deployment target is enabled.
    /// </summary>
    public bool DeployWindowsAfterGeneration { get; set; }

    /// <summary>
    /// Gets or sets the Windows deployment path.
    /// </summary>
    public string WindowsDeploymentPath { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether Linux deployment target is enabled.
    /// </summary>
    public bool DeployLinuxAfterGeneration { get; set; }

    /// <summary>
    /// Gets or sets the Linux deployment host.
    /// </summary>
    public string LinuxDeploymentHost { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Linux deployment username.
    /// </summary>
    public string LinuxDeploymentUser { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Linux SSH port.
    /// </summary>
    public int LinuxDeploymentPort { get; set; } = 22;

    /// <summary>
    /// Gets or sets the Linux deployment path.
    /// </summary>
    public string LinuxDeploymentPath { get; set; } = Localization.ResourceStrings.DefaultLinuxDeploymentPath();

    /// <summary>
    /// Gets or sets the Linux deployment identity file path.
    /// </summary>
    public string LinuxDeploymentIdentityFile { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether AWS deployment target is enabled.
    /// </summary>
    public bool DeployAwsAfterGeneration { get; set; }

    /// <summary>
    /// Gets or sets the AWS region.
    /// </summary>
    public string AwsRegion { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the AWS account id.
    /// </summary>
    public string AwsAccountId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the AWS ECR repository.
    /// </summary>
    public string AwsEcrRepository { get; set; } = Localization.ResourceStrings.DefaultAwsEcrRepository();

    /// <summary>
    /// Gets or sets the AWS ECS cluster.
    /// </summary>
    public string AwsEcsCluster { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets AWS subnets.
    /// </summary>
    public string AwsSubnets { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets AWS security groups.
    /// </summary>
    public string AwsSecurityGroups { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets AWS execution role ARN.
    /// </summary>
    public string AwsExecutionRoleArn { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets AWS task role ARN.
    /// </summary>
    public string AwsTaskRoleArn { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether Azure deployment target is enabled.
    /// </summary>
    public bool DeployAzureAfterGeneration { get; set; }

    /// <summary>
    /// Gets or sets Azure resource group.
    /// </summary>
    public string AzureResourceGroup { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets Azure location.
    /// </summary>
    public string AzureLocation { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets Azure environment name.
    /// </summary>
    public string AzureEnvironment { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets Azure container app name.
    /// </summary>
    public string AzureApp { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets Azure ACR name.
    /// </summary>
    public string AzureAcrName { get; set; } = string.Empty;
}

/// <summary>
/// Selected generation target summary saved in generation settings.
/// </summary>
internal sealed class OutputTarget
{
    /// <summary>
    /// Gets or sets saved output target id for this object.
    /// </summary>
    public string OutputTargetId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination instance name for this object.
    /// </summary>
    public string DestinationInstanceName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination host for this object.
    /// </summary>
    public string DestinationHost { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination port for this object.
    /// </summary>
    public string DestinationPort { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination database or existing Fabric warehouse for this object.
    /// </summary>
    public string DestinationDatabase { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination connection string for this object.
    /// </summary>
    public string DestinationConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination connection string in machine-protected form.
    /// </summary>
    public string DestinationConnectionStringProtected { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination username for this object.
    /// </summary>
    public string DestinationUsername { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets destination password in machine-protected form for this object.
    /// </summary>
    public string DestinationPasswordProtected { get; set; } = string.Empty;
}
