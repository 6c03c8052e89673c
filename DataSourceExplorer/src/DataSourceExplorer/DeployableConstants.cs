/*
 * Collects the string constants that the deployables dialog and its routes share: resource keys,
 * command names, connection-test states, glyph code points and default deployment values. Most
 * resource keys are built as "Deployables." plus the constant's own name through nameof, so each
 * key always matches its member name, and renaming a member changes the key string it yields. The
 * routing command names carry no prefix. The connection-test states are plain constants so that
 * they can serve as switch patterns.
 */
namespace DataSourceExplorer;

/// <summary>Resource keys of the deployables dialog's readiness and preflight texts.</summary>
public static class DeployablePreflightCopy
{
    /// <summary>
    /// This yields "Deployables.DeployablesReadinessReadyTitle", and every key in this class and in
    /// DeployableDestinationCopy follows the same pattern.
    /// </summary>
    public const string DeployablesReadinessReadyTitle = "Deployables." + nameof(DeployablesReadinessReadyTitle);
    public const string DeployablesReadinessNotReadyTitle = "Deployables." + nameof(DeployablesReadinessNotReadyTitle);
    public const string DeployablesReadinessReadyHint = "Deployables." + nameof(DeployablesReadinessReadyHint);
    public const string DeployablesReadinessMissingTarget = "Deployables." + nameof(DeployablesReadinessMissingTarget);
    public const string DeployablesReadinessMissingRid = "Deployables." + nameof(DeployablesReadinessMissingRid);
    public const string DeployablesReadinessMissingOutputFolder = "Deployables." + nameof(DeployablesReadinessMissingOutputFolder);
    public const string DeployablesReadinessMissingMaterialization = "Deployables." + nameof(DeployablesReadinessMissingMaterialization);
    public const string DeployablesReadinessMissingDestination = "Deployables." + nameof(DeployablesReadinessMissingDestination);
    public const string DeployablesReadinessManualDestination = "Deployables." + nameof(DeployablesReadinessManualDestination);
    public const string DeployablesReadinessMissingWriteMode = "Deployables." + nameof(DeployablesReadinessMissingWriteMode);
    public const string DeployablesReadinessMissingRouteObjects = "Deployables." + nameof(DeployablesReadinessMissingRouteObjects);
    public const string DeployablesReadinessMissingDeploymentTarget = "Deployables." + nameof(DeployablesReadinessMissingDeploymentTarget);
    public const string DeployablesReadinessMissingSelectedTarget = "Deployables." + nameof(DeployablesReadinessMissingSelectedTarget);
    public const string PreflightInputModeSavedValue = "Deployables." + nameof(PreflightInputModeSavedValue);
    public const string PreflightInputModeProfilerValue = "Deployables." + nameof(PreflightInputModeProfilerValue);
    public const string PreflightInputSavedDetailTemplate = "Deployables." + nameof(PreflightInputSavedDetailTemplate);
    public const string PreflightInputProfilerDetail = "Deployables." + nameof(PreflightInputProfilerDetail);
}

/// <summary>Resource keys of the destination route's texts.</summary>
public static class DeployableDestinationCopy
{
    public const string ConnectionTestNotRunToolTip = "Deployables." + nameof(ConnectionTestNotRunToolTip);
    public const string ConnectionTestSucceededToolTip = "Deployables." + nameof(ConnectionTestSucceededToolTip);
    public const string ConnectionTestFailedToolTip = "Deployables." + nameof(ConnectionTestFailedToolTip);
    public const string RouteSummaryTemplate = "Deployables." + nameof(RouteSummaryTemplate);
    public const string PackageRecommendationTemplate = "Deployables." + nameof(PackageRecommendationTemplate);
}

/// <summary>Names of the commands that add or remove a saved target from the package.</summary>
public static class DeployableRoutingCopy
{
    /// <summary>
    /// Unlike the keys above, these values are the bare member names with no "Deployables." prefix,
    /// so this one is "AddSelectedSchemaTargetToPackageToolTip".
    /// </summary>
    public const string AddSelectedSchemaTargetToPackageToolTip = nameof(AddSelectedSchemaTargetToPackageToolTip);
    public const string RemoveActiveSelectedSchemaTargetFromPackageToolTip = nameof(RemoveActiveSelectedSchemaTargetFromPackageToolTip);
}

public static class DeployableRoutingConstants
{
    public const string DefaultDeployablesFolderName = "DataSourceExplorer Deployables";
    /// <summary>Empty until the dialog proposes a folder on the desktop.</summary>
    public const string DefaultOutputFolder = "";
}

/// <summary>The destination connection test's states (switch patterns, so constants).</summary>
public static class DeployableConnectionTestStatuses
{
    /// <summary>
    /// Each state's value equals its member name, so NotRun is "NotRun", and a stored state string
    /// compares directly with these constants.
    /// </summary>
    public const string NotRun = nameof(NotRun);
    public const string Succeeded = nameof(Succeeded);
    public const string Failed = nameof(Failed);
}

/// <summary>Material Symbols code points the deployables dialog shows.</summary>
public static class MaterialSymbolGlyphs
{
    public const string CheckCircle = "\ue86c";
    public const string Error = "\ue000";
    public const string RadioButtonUnchecked = "\ue836";
}

/// <summary>Defaults offered for the Linux and AWS deployment settings.</summary>
public static class DeploymentConfigurationPairing
{
    /// <summary>
    /// These are only offered defaults: DeployableDeploymentOptions starts its LinuxPath and
    /// AwsEcrRepository empty, so a value appears there only when one is set.
    /// </summary>
    public const string DefaultLinuxRemotePath = "/opt/datasourceexplorer/deployables";
    public const string DefaultAwsEcrRepository = "datasourceexplorer-deployables";
}

public static class WebApiEndpointRowsLoader
{
    /// <summary>The table kind a route mapping takes when its source names none.</summary>
    public const string TableKind = "Table";
}
