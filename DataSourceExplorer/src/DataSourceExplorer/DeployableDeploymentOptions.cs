/*
 * Holds one deployable's deployment settings as an immutable set: every property is init-only, so
 * a change means building a new instance. Each target, whether a Windows path, a Linux host, AWS
 * or Azure, has its own Deploy flag next to its settings. Strings default to empty rather than
 * null. LinuxPort starts at 22, the standard SSH port, so options built without these values still
 * hold defined ones.
 */
namespace DataSourceExplorer;

/// <summary>Where a generated deployable goes after generation: a Windows path, a Linux host over SSH, AWS ECR/ECS or Azure ACR.</summary>
public sealed class DeployableDeploymentOptions
{
    public bool Enabled { get; init; }
    public bool DeployWindows { get; init; }
    public string WindowsPath { get; init; } = string.Empty;
    public bool DeployLinux { get; init; }
    public string LinuxHost { get; init; } = string.Empty;
    public string LinuxUser { get; init; } = string.Empty;
    public int LinuxPort { get; init; } = 22;
    public string LinuxPath { get; init; } = string.Empty;
    public string LinuxIdentityFile { get; init; } = string.Empty;
    public bool DeployAws { get; init; }
    public string AwsRegion { get; init; } = string.Empty;
    public string AwsAccountId { get; init; } = string.Empty;
    public string AwsEcrRepository { get; init; } = string.Empty;
    public string AwsEcsCluster { get; init; } = string.Empty;
    public string AwsSubnets { get; init; } = string.Empty;
    public string AwsSecurityGroups { get; init; } = string.Empty;
    public string AwsExecutionRoleArn { get; init; } = string.Empty;
    public string AwsTaskRoleArn { get; init; } = string.Empty;
    public bool DeployAzure { get; init; }
    public string AzureResourceGroup { get; init; } = string.Empty;
    public string AzureLocation { get; init; } = string.Empty;
    public string AzureEnvironment { get; init; } = string.Empty;
    public string AzureApp { get; init; } = string.Empty;
    public string AzureAcrName { get; init; } = string.Empty;
    public string PreferredLinuxRid { get; init; } = string.Empty;
}
