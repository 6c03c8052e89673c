/*
 * Holds the state of a form that configures deployable package generation: build platforms,
 * runtime identifiers, output formats and folder, optional post-generation deployment to Windows,
 * Linux, AWS or Azure, and an optional destination route into a data store. In saved-target mode
 * the user builds a package from AvailableOutputTargets into SelectedDeployableTargets. Every
 * change to that package rebuilds DestinationRouteItems, and may auto-pick a destination preset.
 * Property setters write backing fields and then raise change notices for the derived readiness
 * properties (CanGenerate, DeployablesReadinessHint and the count texts). Callers read the
 * finished configuration through GetDestinationRouteSnapshot, GetDeploymentOptions and
 * GetSelectedOutputTargetsSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AppUpdates;
using DataSourceExplorer.Services;

namespace DataSourceExplorer;

/// <summary>
/// View model for the generate-deployables screen. Many setters write backing fields directly and
/// then raise notices in a batch, so a new property that derives from other state must be added to
/// the matching Raise helper or its bindings will go stale.
/// </summary>
public sealed class GenerateDeployablesViewModel : ViewModelBase
{
    /// <summary>
    /// Category groups used only by RecommendTargetSystemFromPackage to tally the package's source
    /// systems when they are mixed; a category in none of these three groups is not counted at all.
    /// </summary>
    private static readonly string[] StandardCategories =
    {
        DataSourceRegistry.CategoryRelational,
        DataSourceRegistry.CategoryWarehouse,
        DataSourceRegistry.CategoryCloud,
        DataSourceRegistry.CategoryEmbedded
    };

    private static readonly string[] SpecialCategories =
    {
        DataSourceRegistry.CategoryDocument,
        DataSourceRegistry.CategoryKeyValue,
        DataSourceRegistry.CategorySearch
    };

    private static readonly string[] OtherCategories =
    {
        DataSourceRegistry.CategoryLocal,
        DataSourceRegistry.CategoryFile
    };

    /// <summary>
    /// Output targets the user can pick from, filled by SetOutputTargets; SelectedDeployableTargets
    /// holds the subset placed in the package.
    /// </summary>
    private readonly ObservableCollection<OutputTargetDefinition> availableOutputTargets = new();
    private readonly ObservableCollection<DeployableTargetSelectionViewModel> selectedDeployableTargets = new();
    private readonly RelayCommand addSelectedOutputTargetCommand;
    private readonly RelayCommand removeActiveSelectedOutputTargetCommand;
    private readonly ObservableCollection<DeployableDestinationPresetOption> availableDestinationPresets = new();
    /// <summary>
    /// One route item per source object of each packaged target, rebuilt by EnsureRouteItems
    /// whenever the package or the destination preset changes.
    /// </summary>
    private readonly ObservableCollection<DeployableRouteItemViewModel> destinationRouteItems = new();
    private string destinationRecommendationText = string.Empty;
    /// <summary>
    /// Starts in replace-clear mode; the DestinationWriteMode setter only ever stores
    /// WriteModeReplaceClear or WriteModeRoute.
    /// </summary>
    private string destinationWriteMode = DataSourceRegistry.WriteModeReplaceClear;
    private string destinationInstanceName = string.Empty;
    private string destinationHost = string.Empty;
    private string destinationPort = string.Empty;
    private string destinationDatabase = string.Empty;
    private string destinationConnectionString = string.Empty;
    private string destinationUsername = string.Empty;
    private string destinationPassword = string.Empty;
    /// <summary>
    /// The connection test starts as not run; ResetDestinationConnectionTestState returns it to
    /// this state whenever a connection field changes.
    /// </summary>
    private string destinationConnectionStatus = DeployableConnectionTestStatuses.NotRun;
    private string destinationConnectionStatusToolTip = LocalizationManager.Instance[DeployableDestinationCopy.ConnectionTestNotRunToolTip];
    private bool useSavedOutputTarget;
    private OutputTargetDefinition? selectedOutputTarget;
    private DeployableTargetSelectionViewModel? activeSelectedOutputTarget;
    private bool destinationRoutingEnabled;
    private DeployableDestinationPresetOption? selectedDestinationPreset;
    private bool isAiDestinationRecommendation;
    private bool isTestingDestinationConnection;
    /// <summary>
    /// By default Windows and Linux are targeted with only the x64 runtime identifiers, so
    /// CanGenerate's RID checks pass until the user changes them.
    /// </summary>
    private bool targetWindows = true;
    private bool targetLinux = true;
    private bool targetAws;
    private bool targetAzure;
    private bool ridWinX64 = true;
    private bool ridWinArm64 = false;
    private bool ridLinuxX64 = true;
    private bool ridLinuxArm64 = false;
    private bool deployAfterGeneration;
    private bool deployWindowsAfterGeneration;
    private string windowsDeploymentPath = string.Empty;
    private bool deployLinuxAfterGeneration;
    private string linuxDeploymentHost = string.Empty;
    private string linuxDeploymentUser = string.Empty;
    /// <summary>
    /// Standard SSH port; the LinuxDeploymentPort setter clamps any later value into 1 to 65535.
    /// </summary>
    private int linuxDeploymentPort = 22;
    private string linuxDeploymentPath = DeploymentConfigurationPairing.DefaultLinuxRemotePath;
    private string linuxDeploymentIdentityFile = string.Empty;
    private bool deployAwsAfterGeneration;
    private string awsRegion = string.Empty;
    private string awsAccountId = string.Empty;
    private string awsEcrRepository = DeploymentConfigurationPairing.DefaultAwsEcrRepository;
    private string awsEcsCluster = string.Empty;
    private string awsSubnets = string.Empty;
    private string awsSecurityGroups = string.Empty;
    private string awsExecutionRoleArn = string.Empty;
    private string awsTaskRoleArn = string.Empty;
    private bool deployAzureAfterGeneration;
    private string azureResourceGroup = string.Empty;
    private string azureLocation = string.Empty;
    private string azureEnvironment = string.Empty;
    private string azureApp = string.Empty;
    private string azureAcrName = string.Empty;
    private bool generateCsv = true;
    private bool generateExcel = true;
    private bool includeConnectionStrings = false;
    private bool enableLineageArtifacts = true;
    private bool enableRunLease = true;
    private bool enableResumeFromCheckpoint = false;
    /// <summary>
    /// Defaults stay inside the clamps applied by the setters: 0 to 10 retries and 100 to 60000
    /// milliseconds of delay.
    /// </summary>
    private int transientRetryCount = 3;
    private int transientRetryDelayMs = 1000;
    private string outputFolder = DeployableRoutingConstants.DefaultOutputFolder;
    private int maxRowsPerObject = 1000;
    /// <summary>
    /// True until the caller reports otherwise; it only matters to CanGenerate when
    /// UseSavedOutputTarget is off.
    /// </summary>
    private bool hasSchemaCatalogSelections = true;

    /// <summary>
    /// The commands are created first because the collection-change handler hooked at the end calls
    /// their RaiseCanExecuteChanged.
    /// </summary>
    public GenerateDeployablesViewModel()
    {
        addSelectedOutputTargetCommand = new RelayCommand(
            AddSelectedOutputTargetToPackage,
            CanAddSelectedOutputTargetToPackage,
            DeployableRoutingCopy.AddSelectedSchemaTargetToPackageToolTip);
        removeActiveSelectedOutputTargetCommand = new RelayCommand(
            RemoveActiveSelectedOutputTargetFromPackage,
            CanRemoveActiveSelectedOutputTargetFromPackage,
            DeployableRoutingCopy.RemoveActiveSelectedSchemaTargetFromPackageToolTip);

        // One preset option is built per registry preset. Its default object type is the first
        // type the registry lists for that preset, falling back to the preset's own
        // DefaultObjectType when that list is empty.
        foreach (var preset in DataSourceRegistry.Presets)
        {
            AvailableDestinationPresets.Add(new DeployableDestinationPresetOption(
                preset.Name,
                preset.Category,
                DataSourceRegistry.GetObjectTypes(preset.Name).FirstOrDefault() ?? preset.DefaultObjectType,
                preset.Badge,
                DataSourceRegistry.GetObjectTypes(preset.Name)));
        }

        // Hooked after the presets exist, because the handler can immediately recommend a preset
        // and rebuild route items from them.
        SelectedDeployableTargets.CollectionChanged += DeployableTargetsChanged;
    }

    public ObservableCollection<OutputTargetDefinition> AvailableOutputTargets => availableOutputTargets;
    public ObservableCollection<DeployableTargetSelectionViewModel> SelectedDeployableTargets => selectedDeployableTargets;
    public ObservableCollection<DeployableDestinationPresetOption> AvailableDestinationPresets => availableDestinationPresets;
    public ObservableCollection<DeployableRouteItemViewModel> DestinationRouteItems => destinationRouteItems;
    /// <summary>
    /// Depends on the selected preset; with no preset the registry is asked with a null system, so
    /// the list can change whenever ApplyDestinationPreset runs.
    /// </summary>
    public IReadOnlyList<string> DestinationWriteModes => DataSourceRegistry.GetSupportedWriteModes(SelectedDestinationPreset?.TargetSystem);
    public bool HasOutputTargets => AvailableOutputTargets.Count > 0;
    public bool HasSelectedOutputTargets => SelectedDeployableTargets.Count > 0;
    /// <summary>
    /// The ribbon and the destination route share one condition: saved-target mode with at least
    /// one packaged target.
    /// </summary>
    public bool ShowSelectedOutputTargetsRibbon => UseSavedOutputTarget && HasSelectedOutputTargets;
    public bool ShowDestinationRoute => UseSavedOutputTarget && HasSelectedOutputTargets;

    /// <summary>
    /// Switches between building from saved output targets and using schema catalog selections.
    /// Turning it on seeds the package with the first available target when the package is empty.
    /// </summary>
    public bool UseSavedOutputTarget
    {
        get => useSavedOutputTarget;
        set
        {
            if (Set(ref useSavedOutputTarget, value, nameof(UseSavedOutputTarget)))
            {
                if (useSavedOutputTarget)
                {
                    if (SelectedOutputTarget == null && AvailableOutputTargets.Count > 0)
                        SelectedOutputTarget = AvailableOutputTargets[0];

                    // Adding to the package fires DeployableTargetsChanged, which may recommend a
                    // preset and rebuilds the route items.
                    if (SelectedDeployableTargets.Count == 0 && SelectedOutputTarget != null)
                        AddSelectedOutputTargetToPackage();
                }
                else if (destinationRoutingEnabled)
                {
                    DestinationRoutingEnabled = false;
                }

                Raise(nameof(ShowSelectedOutputTargetsRibbon));
                Raise(nameof(ShowDestinationRoute));
                Raise(nameof(ShowDestinationConnectionOptions));
                addSelectedOutputTargetCommand.RaiseCanExecuteChanged();
                removeActiveSelectedOutputTargetCommand.RaiseCanExecuteChanged();
                RaiseSelectionDependentProperties();
                Raise(nameof(CanGenerate));
                RaiseReadinessProperties();
            }
        }
    }

    public OutputTargetDefinition? SelectedOutputTarget
    {
        get => selectedOutputTarget;
        set
        {
            if (Set(ref selectedOutputTarget, value, nameof(SelectedOutputTarget)))
            {
                addSelectedOutputTargetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The target currently focused in the package ribbon. Setting it also moves the
    /// SelectedOutputTarget picker to the available target with the same Id, compared without case;
    /// if no such target exists the picker is left unchanged.
    /// </summary>
    public DeployableTargetSelectionViewModel? ActiveSelectedOutputTarget
    {
        get => activeSelectedOutputTarget;
        set
        {
            if (Set(ref activeSelectedOutputTarget, value, nameof(ActiveSelectedOutputTarget)))
            {
                if (value != null)
                {
                    var match = AvailableOutputTargets.FirstOrDefault(target =>
                        string.Equals(target.Id, value.Target.Id, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        SelectedOutputTarget = match;
                    }
                }

                Raise(nameof(ActiveSelectedOutputTargetDefinition));
                removeActiveSelectedOutputTargetCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public OutputTargetDefinition? ActiveSelectedOutputTargetDefinition => ActiveSelectedOutputTarget?.Target;

    public string ActiveSelectedOutputTargetDisplayLabel => ActiveSelectedOutputTarget?.DisplayLabel ?? string.Empty;
    public ICommand AddSelectedOutputTargetCommand => addSelectedOutputTargetCommand;
    public ICommand RemoveActiveSelectedOutputTargetCommand => removeActiveSelectedOutputTargetCommand;

    /// <summary>
    /// Enabling routing with no preset chosen and a non-empty package applies a package-based
    /// recommendation. Resume-from-checkpoint is forced off whenever routing is off or the write
    /// mode is route, because CanEnableResumeFromCheckpoint requires both routing and a non-route
    /// mode.
    /// </summary>
    public bool DestinationRoutingEnabled
    {
        get => destinationRoutingEnabled;
        set
        {
            if (Set(ref destinationRoutingEnabled, value, nameof(DestinationRoutingEnabled)))
            {
                if (destinationRoutingEnabled &&
                    SelectedDestinationPreset == null &&
                    SelectedDeployableTargets.Count > 0)
                {
                    ApplyRecommendationFromPackage();
                }

                if (!destinationRoutingEnabled || string.Equals(DestinationWriteMode, DataSourceRegistry.WriteModeRoute, StringComparison.OrdinalIgnoreCase))
                {
                    if (enableResumeFromCheckpoint)
                    {
                        // The backing field is written directly and the notice is raised by hand;
                        // the public setter would also store false here, because
                        // CanEnableResumeFromCheckpoint is already false at this point.
                        enableResumeFromCheckpoint = false;
                        Raise(nameof(EnableResumeFromCheckpoint));
                    }
                }

                Raise(nameof(CanEnableResumeFromCheckpoint));
                Raise(nameof(ShowDestinationConnectionOptions));
                RaiseSelectionDependentProperties();
                Raise(nameof(CanGenerate));
                RaiseReadinessProperties();
            }
        }
    }

    /// <summary>
    /// A user pick goes through ApplyDestinationPreset with no recommendation text and a full reset
    /// of the connection fields, so choosing a new preset clears what was typed for the old one.
    /// </summary>
    public DeployableDestinationPresetOption? SelectedDestinationPreset
    {
        get => selectedDestinationPreset;
        set => ApplyDestinationPreset(
            value,
            setRecommendation: false,
            recommendationReason: string.Empty,
            aiRecommendation: false,
            resetConfiguration: true);
    }

    public string DestinationTargetSystem => SelectedDestinationPreset?.TargetSystem ?? string.Empty;
    /// <summary>
    /// With no preset the badge falls back to the local-copy system label used by the route items.
    /// </summary>
    public string DestinationTargetSystemBadge => SelectedDestinationPreset?.Badge ?? DeployableRouteItemViewModel.LocalCopyTargetSystem;
    public string DestinationTargetKind => SelectedDestinationPreset?.Category ?? string.Empty;
    public string DestinationTargetKindLabel => string.IsNullOrWhiteSpace(DestinationTargetKind) ? string.Empty : $"{DestinationTargetKind} target";
    public bool IsDestinationRouteExecutable => SelectedDestinationPreset?.IsExecutable ?? false;
    public string DestinationRouteCapabilityText => SelectedDestinationPreset?.CapabilityLabel ?? string.Empty;
    public string DestinationRouteCapabilityHelpText => SelectedDestinationPreset?.CapabilityHelpText ?? string.Empty;

    /// <summary>
    /// Set by ApplyDestinationPreset and cleared by SetOutputTargets; a change also updates
    /// HasDestinationRecommendation.
    /// </summary>
    public string DestinationRecommendationText
    {
        get => destinationRecommendationText;
        private set
        {
            if (Set(ref destinationRecommendationText, value, nameof(DestinationRecommendationText)))
            {
                Raise(nameof(HasDestinationRecommendation));
            }
        }
    }

    public bool IsAiDestinationRecommendation
    {
        get => isAiDestinationRecommendation;
        private set => Set(ref isAiDestinationRecommendation, value, nameof(IsAiDestinationRecommendation));
    }

    public bool HasDestinationRecommendation => !string.IsNullOrWhiteSpace(DestinationRecommendationText);

    /// <summary>
    /// Any casing of WriteModeRoute is stored as the canonical WriteModeRoute constant, and every
    /// other value, including null or unknown text, becomes WriteModeReplaceClear. Entering route
    /// mode turns resume-from-checkpoint off.
    /// </summary>
    public string DestinationWriteMode
    {
        get => destinationWriteMode;
        set
        {
            var normalized = string.Equals(value, DataSourceRegistry.WriteModeRoute, StringComparison.OrdinalIgnoreCase)
                ? DataSourceRegistry.WriteModeRoute
                : DataSourceRegistry.WriteModeReplaceClear;
            if (Set(ref destinationWriteMode, normalized, nameof(DestinationWriteMode)))
            {
                if (string.Equals(normalized, DataSourceRegistry.WriteModeRoute, StringComparison.OrdinalIgnoreCase) &&
                    enableResumeFromCheckpoint)
                {
                    enableResumeFromCheckpoint = false;
                    Raise(nameof(EnableResumeFromCheckpoint));
                }

                Raise(nameof(CanEnableResumeFromCheckpoint));
                RaiseSelectionDependentProperties();
            }
        }
    }

    /// <summary>
    /// Each connection field below treats null as empty and, on a real change, resets the
    /// connection test status, because an earlier result no longer reflects the current values.
    /// </summary>
    public string DestinationInstanceName
    {
        get => destinationInstanceName;
        set
        {
            if (Set(ref destinationInstanceName, value ?? string.Empty, nameof(DestinationInstanceName)))
                ResetDestinationConnectionTestState();
        }
    }

    public string DestinationHost
    {
        get => destinationHost;
        set
        {
            if (Set(ref destinationHost, value ?? string.Empty, nameof(DestinationHost)))
                ResetDestinationConnectionTestState();
        }
    }

    public string DestinationPort
    {
        get => destinationPort;
        set
        {
            if (Set(ref destinationPort, value ?? string.Empty, nameof(DestinationPort)))
                ResetDestinationConnectionTestState();
        }
    }

    public string DestinationDatabase
    {
        get => destinationDatabase;
        set
        {
            if (Set(ref destinationDatabase, value ?? string.Empty, nameof(DestinationDatabase)))
                ResetDestinationConnectionTestState();
        }
    }

    public string DestinationConnectionString
    {
        get => destinationConnectionString;
        set
        {
            if (Set(ref destinationConnectionString, value ?? string.Empty, nameof(DestinationConnectionString)))
                ResetDestinationConnectionTestState();
        }
    }

    public string DestinationUsername
    {
        get => destinationUsername;
        set
        {
            if (Set(ref destinationUsername, value ?? string.Empty, nameof(DestinationUsername)))
                ResetDestinationConnectionTestState();
        }
    }

    public string DestinationPassword
    {
        get => destinationPassword;
        set
        {
            if (Set(ref destinationPassword, value ?? string.Empty, nameof(DestinationPassword)))
                ResetDestinationConnectionTestState();
        }
    }

    /// <summary>
    /// While a test runs, CanTestDestinationConnection is false, so the test command cannot start a
    /// second overlapping test.
    /// </summary>
    public bool IsTestingDestinationConnection
    {
        get => isTestingDestinationConnection;
        private set
        {
            if (Set(ref isTestingDestinationConnection, value, nameof(IsTestingDestinationConnection)))
            {
                Raise(nameof(CanTestDestinationConnection));
            }
        }
    }

    public string DestinationConnectionStatus
    {
        get => destinationConnectionStatus;
        private set
        {
            if (Set(ref destinationConnectionStatus, value, nameof(DestinationConnectionStatus)))
            {
                Raise(nameof(DestinationConnectionStatusGlyph));
            }
        }
    }

    /// <summary>
    /// Glyph for the test status: a check for succeeded, an error for failed, and an empty radio
    /// button for not run or any other value.
    /// </summary>
    public string DestinationConnectionStatusGlyph => DestinationConnectionStatus switch
    {
        DeployableConnectionTestStatuses.Succeeded => MaterialSymbolGlyphs.CheckCircle,
        DeployableConnectionTestStatuses.Failed => MaterialSymbolGlyphs.Error,
        _ => MaterialSymbolGlyphs.RadioButtonUnchecked
    };

    public string DestinationConnectionStatusToolTip
    {
        get => destinationConnectionStatusToolTip;
        private set => Set(ref destinationConnectionStatusToolTip, value, nameof(DestinationConnectionStatusToolTip));
    }

    /// <summary>
    /// Connection options show only when the route panel is visible, routing is on, a preset is
    /// chosen and that preset is executable.
    /// </summary>
    public bool ShowDestinationConnectionOptions =>
        ShowDestinationRoute &&
        DestinationRoutingEnabled &&
        SelectedDestinationPreset != null &&
        IsDestinationRouteExecutable;

    /// <summary>
    /// A test needs at least one of connection string, host, database or instance name; a port,
    /// username or password alone does not enable it.
    /// </summary>
    public bool CanTestDestinationConnection =>
        ShowDestinationConnectionOptions &&
        !IsTestingDestinationConnection &&
        (!string.IsNullOrWhiteSpace(DestinationConnectionString) ||
         !string.IsNullOrWhiteSpace(DestinationHost) ||
         !string.IsNullOrWhiteSpace(DestinationDatabase) ||
         !string.IsNullOrWhiteSpace(DestinationInstanceName));

    /// <summary>
    /// The localized template receives four values in order: packaged target count, destination
    /// system, route item count, and the first route item's object type (the preset default when
    /// there are no items).
    /// </summary>
    public string DestinationRouteSummaryText
    {
        get
        {
            if (!ShowDestinationRoute || SelectedDestinationPreset == null)
                return string.Empty;

            var firstType = DestinationRouteItems.FirstOrDefault()?.DestinationObjectType ?? SelectedDestinationPreset.DefaultObjectType;
            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizationManager.Instance[DeployableDestinationCopy.RouteSummaryTemplate],
                SelectedDeployableTargets.Count,
                SelectedDestinationPreset.TargetSystem,
                DestinationRouteItems.Count,
                firstType);
        }
    }

    /// <summary>
    /// Always true when routing is off. Otherwise every item needs a name, a type and usable
    /// mappings, and names must be unique after trimming without regard to case, so "Orders" and
    /// "orders " count as a clash.
    /// </summary>
    public bool HasValidDestinationRouteItems
    {
        get
        {
            if (!DestinationRoutingEnabled)
                return true;

            if (DestinationRouteItems.Count == 0)
                return false;

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in DestinationRouteItems)
            {
                if (string.IsNullOrWhiteSpace(item.DestinationObjectName) ||
                    string.IsNullOrWhiteSpace(item.DestinationObjectType) ||
                    !item.HasUsableMappings ||
                    !names.Add(item.DestinationObjectName.Trim()))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Runs a caller-supplied connection test and records its outcome. The status and tooltip are
    /// updated only when the test finishes. A null tester does nothing. A thrown exception is
    /// recorded as a failure with its message. The finally block always clears the testing flag so
    /// the test command becomes available again.
    /// </summary>
    public async Task SetDestinationConnectionTestResultAsync(Func<Task<(bool IsSuccessful, string? Detail)>> tester)
    {
        if (tester == null)
            return;

        IsTestingDestinationConnection = true;
        try
        {
            var result = await tester();
            DestinationConnectionStatus = result.IsSuccessful
                ? DeployableConnectionTestStatuses.Succeeded
                : DeployableConnectionTestStatuses.Failed;
            // On failure the tooltip appends the returned detail after a colon when one is given;
            // otherwise it uses the plain failure text.
            DestinationConnectionStatusToolTip = result.IsSuccessful
                ? LocalizationManager.Instance[DeployableDestinationCopy.ConnectionTestSucceededToolTip]
                : string.IsNullOrWhiteSpace(result.Detail)
                    ? LocalizationManager.Instance[DeployableDestinationCopy.ConnectionTestFailedToolTip]
                    : $"{LocalizationManager.Instance[DeployableDestinationCopy.ConnectionTestFailedToolTip]}: {result.Detail}";
        }
        catch (Exception exception)
        {
            DestinationConnectionStatus = DeployableConnectionTestStatuses.Failed;
            DestinationConnectionStatusToolTip = $"{LocalizationManager.Instance[DeployableDestinationCopy.ConnectionTestFailedToolTip]}: {exception.Message}";
        }
        finally
        {
            IsTestingDestinationConnection = false;
        }
    }

    /// <summary>
    /// Called after any connection field edit and after a preset change, so a success icon never
    /// stays shown for settings that were not tested.
    /// </summary>
    public void ResetDestinationConnectionTestState()
    {
        DestinationConnectionStatus = DeployableConnectionTestStatuses.NotRun;
        DestinationConnectionStatusToolTip = LocalizationManager.Instance[DeployableDestinationCopy.ConnectionTestNotRunToolTip];
    }

    /// <summary>
    /// Applies a suggested destination system. Saved-target mode is switched on first, when targets
    /// exist, so that a package and route items can be built. An unknown system returns early, and
    /// it still leaves saved-target mode switched on.
    /// </summary>
    public void ApplyAiDestinationSuggestion(string? targetSystem, string? reason)
    {
        if (!UseSavedOutputTarget && HasOutputTargets)
            UseSavedOutputTarget = true;

        var match = ResolvePresetForTargetSystem(targetSystem);
        if (match == null)
            return;

        // The preset is applied before routing is enabled; because a preset is then already
        // selected, the routing setter does not replace it with a package-based recommendation.
        ApplyDestinationPreset(
            match,
            setRecommendation: true,
            recommendationReason: reason ?? string.Empty,
            aiRecommendation: true,
            resetConfiguration: true);
        DestinationRoutingEnabled = true;
    }

    /// <summary>
    /// Restores a saved destination. The matching preset is applied without resetting its fields,
    /// and the saved values then overwrite the backing fields directly. This avoids a
    /// connection-test reset on every field; the fields are raised together and the test state is
    /// reset once at the end.
    /// </summary>
    public void ApplySavedDestinationConfiguration(
        string? targetSystem,
        bool routingEnabled,
        string? writeMode,
        string? instanceName,
        string? host,
        string? port,
        string? database,
        string? connectionString,
        string? username,
        string? password)
    {
        var match = ResolvePresetForTargetSystem(targetSystem);
        if (match != null)
        {
            ApplyDestinationPreset(
                match,
                setRecommendation: false,
                recommendationReason: string.Empty,
                aiRecommendation: false,
                resetConfiguration: false);
        }

        destinationInstanceName = instanceName ?? string.Empty;
        destinationHost = host ?? string.Empty;
        destinationPort = port ?? string.Empty;
        destinationDatabase = database ?? string.Empty;
        destinationConnectionString = connectionString ?? string.Empty;
        destinationUsername = username ?? string.Empty;
        destinationPassword = password ?? string.Empty;

        // The saved write mode is kept only when the preset just applied supports it; a blank or
        // unsupported mode falls back to replace-clear.
        DestinationWriteMode = !string.IsNullOrWhiteSpace(writeMode) &&
            DestinationWriteModes.Contains(writeMode, StringComparer.OrdinalIgnoreCase)
                ? writeMode
                : DataSourceRegistry.WriteModeReplaceClear;
        // Set after the preset so that, when a preset matched, enabling routing does not trigger
        // the automatic recommendation.
        DestinationRoutingEnabled = routingEnabled;
        RaiseDestinationConfigurationChanged();
        ResetDestinationConnectionTestState();
    }

    /// <summary>
    /// Restores user-edited destination names. Each item is looked up first by its route key and
    /// then by its target Id. Blank saved names are ignored, and the names are only trimmed: they
    /// are not sanitized or made unique, so any clashes show up through
    /// HasValidDestinationRouteItems.
    /// </summary>
    public void ApplySavedRouteObjectNames(IReadOnlyDictionary<string, string>? namesByTargetId)
    {
        if (namesByTargetId == null || namesByTargetId.Count == 0)
            return;

        foreach (var item in DestinationRouteItems)
        {
            if (namesByTargetId.TryGetValue(item.SourceRouteKey, out var name) ||
                namesByTargetId.TryGetValue(item.SourceTargetId, out name))
            {
                if (!string.IsNullOrWhiteSpace(name))
                    item.DestinationObjectName = name.Trim();
            }
        }

        RaiseSelectionDependentProperties();
    }

    /// <summary>
    /// Restores saved object types with the same route-key-then-target-Id lookup; a saved type is
    /// applied only if the item's allowed types contain it, compared without case, so a type from
    /// another preset is dropped silently.
    /// </summary>
    public void ApplySavedRouteObjectTypes(IReadOnlyDictionary<string, string>? typesByTargetId)
    {
        if (typesByTargetId == null || typesByTargetId.Count == 0)
            return;

        foreach (var item in DestinationRouteItems)
        {
            if (typesByTargetId.TryGetValue(item.SourceRouteKey, out var type) ||
                typesByTargetId.TryGetValue(item.SourceTargetId, out type))
            {
                if (item.AllowedObjectTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
                    item.DestinationObjectType = type;
            }
        }

        RaiseSelectionDependentProperties();
    }

    /// <summary>
    /// Builds the route definition handed to generation, or null when routing is off, no preset is
    /// chosen or there are no items. The connection string, username and password are included only
    /// when includeConnectionString is true; the instance, host, port and database are always
    /// included.
    /// </summary>
    public DeployableDestinationRouteDefinition? GetDestinationRouteSnapshot(string? resolvedConnectionString, bool includeConnectionString)
    {
        if (!DestinationRoutingEnabled || SelectedDestinationPreset == null || DestinationRouteItems.Count == 0)
            return null;

        var route = new DeployableDestinationRouteDefinition
        {
            Enabled = true,
            TargetSystem = SelectedDestinationPreset.TargetSystem,
            TargetCategory = SelectedDestinationPreset.Category,
            WriteMode = DestinationWriteMode,
            InstanceName = DestinationInstanceName,
            Host = DestinationHost,
            Port = DestinationPort,
            Database = DestinationDatabase,
            ConnectionString = includeConnectionString ? (resolvedConnectionString ?? string.Empty) : string.Empty,
            Username = includeConnectionString ? DestinationUsername : string.Empty,
            Password = includeConnectionString ? DestinationPassword : string.Empty
        };

        // Lookup from "targetId::sourceObjectName" to route item, used to turn foreign-key
        // references into destination names; when two items share a key the first one wins.
        var routeByObjectName = DestinationRouteItems
            .Where(item => !string.IsNullOrWhiteSpace(item.SourceObjectName))
            .GroupBy(item => $"{item.SourceTargetId}::{item.SourceObjectName}", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in DestinationRouteItems)
        {
            var objectRoute = new DeployableDestinationObjectRouteDefinition
            {
                SourceTargetId = item.SourceTargetId,
                SourceTargetName = item.SourceTargetName,
                SourceTargetSystem = item.SourceTargetSystem,
                DestinationObjectName = item.DestinationObjectName.Trim(),
                DestinationObjectType = item.DestinationObjectType
            };

            // An item bound to one source object exports only that object's mappings; an item
            // without one exports the mappings of every object of its target.
            var sourceObjects = item.SourceObject != null
                ? new ObservableCollection<OutputTargetObjectDefinition> { item.SourceObject }
                : item.Source.Target.Objects ?? new ObservableCollection<OutputTargetObjectDefinition>();

            foreach (var sourceObject in sourceObjects)
            {
                foreach (var mapping in sourceObject.Mappings ?? new ObservableCollection<OutputTargetFieldMapping>())
                {
                    // A mapping missing its data source name, source table or source field is
                    // skipped rather than exported half-filled.
                    if (string.IsNullOrWhiteSpace(mapping.DataSourceName) ||
                        string.IsNullOrWhiteSpace(mapping.SourceTableOrDocument) ||
                        string.IsNullOrWhiteSpace(mapping.SourceFieldOrDocument))
                    {
                        continue;
                    }

                    var references = ResolveDestinationReference(item, mapping, routeByObjectName);
                    // The source table kind defaults to the web API endpoint kind when it is
                    // blank, and the destination field defaults to the source field when no target
                    // field is set.
                    objectRoute.Mappings.Add(new DeployableDestinationFieldRouteDefinition
                    {
                        DataSourceType = mapping.DataSourceType ?? string.Empty,
                        DataSourceName = mapping.DataSourceName ?? string.Empty,
                        SourceSchema = mapping.SourceSchema ?? string.Empty,
                        SourceTableKind = string.IsNullOrWhiteSpace(mapping.SourceTableKind)
                            ? WebApiEndpointRowsLoader.TableKind
                            : mapping.SourceTableKind,
                        SourceObject = mapping.SourceTableOrDocument ?? string.Empty,
                        SourceField = mapping.SourceFieldOrDocument ?? string.Empty,
                        DestinationField = string.IsNullOrWhiteSpace(mapping.TargetField)
                            ? mapping.SourceFieldOrDocument ?? string.Empty
                            : mapping.TargetField ?? string.Empty,
                        DataType = mapping.DataType ?? string.Empty,
                        IsNullable = mapping.IsNullable,
                        IsPrimaryKey = mapping.IsPrimaryKey,
                        IsForeignKey = mapping.IsForeignKey && !string.IsNullOrWhiteSpace(references),
                        References = references
                    });
                }
            }

            route.Objects.Add(objectRoute);
        }

        return route;
    }

    /// <summary>
    /// Rewrites a source reference as "destinationObject.field". It splits at the last dot:
    /// "Customers.CustomerId" gives object "Customers" and field "CustomerId". If key
    /// "T1::Customers" maps to an item named "Customers_2", the result is "Customers_2.CustomerId".
    /// Text with no dot, or ending in a dot, uses IdField as the field. Unresolved references
    /// return empty.
    /// </summary>
    private static string ResolveDestinationReference(
        DeployableRouteItemViewModel currentRoute,
        OutputTargetFieldMapping mapping,
        IReadOnlyDictionary<string, DeployableRouteItemViewModel> routeByObjectName)
    {
        if (!mapping.IsForeignKey || string.IsNullOrWhiteSpace(mapping.References))
            return string.Empty;

        var references = mapping.References.Trim();
        // A dot at index 0, as in ".Id", is not treated as a separator, so the whole text becomes
        // the object name.
        var delimiterIndex = references.LastIndexOf('.');
        var sourceObjectName = delimiterIndex > 0 ? references[..delimiterIndex] : references;
        var sourceField = delimiterIndex > 0 && delimiterIndex < references.Length - 1
            ? references[(delimiterIndex + 1)..]
            : DeployableRouteItemViewModel.IdField;
        var routeKey = $"{currentRoute.SourceTargetId}::{sourceObjectName}";
        return routeByObjectName.TryGetValue(routeKey, out var referencedRoute)
            ? $"{referencedRoute.DestinationObjectName.Trim()}.{sourceField}"
            : string.Empty;
    }

    /// <summary>
    /// The incoming system name is normalized through the registry before a case-insensitive match
    /// against the preset options; null is returned when nothing matches.
    /// </summary>
    private DeployableDestinationPresetOption? ResolvePresetForTargetSystem(string? targetSystem)
    {
        var normalized = DataSourceRegistry.GetName(targetSystem);
        return AvailableDestinationPresets.FirstOrDefault(preset =>
            string.Equals(preset.TargetSystem, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recommends a preset from the package contents and applies it with a localized reason;
    /// nothing changes if the recommended system has no preset.
    /// </summary>
    private void ApplyRecommendationFromPackage()
    {
        var targetSystem = RecommendTargetSystemFromPackage();
        var match = ResolvePresetForTargetSystem(targetSystem);
        if (match == null)
            return;

        var reason = string.Format(
            CultureInfo.CurrentCulture,
            LocalizationManager.Instance[DeployableDestinationCopy.PackageRecommendationTemplate],
            match.TargetSystem);
        ApplyDestinationPreset(
            match,
            setRecommendation: true,
            recommendationReason: reason,
            aiRecommendation: false,
            resetConfiguration: true);
    }

    /// <summary>
    /// When every packaged system is the same known system, that system is returned. Otherwise the
    /// systems are counted per category group, and the default system is returned when the standard
    /// group is at least as large as each other group. For example, 2 standard and 1 special gives
    /// the default, while 1 standard and 2 special gives the alternate. An empty package, or one
    /// with no categorized systems (all counts 0), gives the default.
    /// </summary>
    private string RecommendTargetSystemFromPackage()
    {
        var targetSystems = SelectedDeployableTargets
            .Select(target => DataSourceRegistry.GetName(target.TargetSystem))
            .Where(targetSystem => !string.IsNullOrWhiteSpace(targetSystem))
            .ToList();
        if (targetSystems.Count == 0)
            return DataSourceRegistry.DefaultRecommendedTargetSystem;

        if (targetSystems.All(targetSystem => string.Equals(targetSystem, targetSystems[0], StringComparison.OrdinalIgnoreCase)) &&
            DataSourceRegistry.Exists(targetSystems[0]))
        {
            return targetSystems[0];
        }

        var standardCount = targetSystems.Count(targetSystem => HasTargetCategory(targetSystem, StandardCategories));
        var specialCount = targetSystems.Count(targetSystem => HasTargetCategory(targetSystem, SpecialCategories));
        var otherCount = targetSystems.Count(targetSystem => HasTargetCategory(targetSystem, OtherCategories));
        return standardCount >= specialCount && standardCount >= otherCount
            ? DataSourceRegistry.DefaultRecommendedTargetSystem
            : DataSourceRegistry.AlternateRecommendedTargetSystem;
    }

    /// <summary>
    /// A system with no registry preset gets an empty category and so matches no group.
    /// </summary>
    private static bool HasTargetCategory(string targetSystem, IEnumerable<string> categories)
    {
        var category = DataSourceRegistry.FindPreset(targetSystem)?.Category ?? string.Empty;
        return categories.Any(candidate => category.Equals(candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Central path for changing the destination preset. If the preset is unchanged, only the
    /// recommendation text and flag are refreshed. Otherwise the write mode is checked against the
    /// new preset, the connection fields are optionally reset, the route items are rebuilt for the
    /// new allowed types, and everything derived is raised.
    /// </summary>
    private void ApplyDestinationPreset(
        DeployableDestinationPresetOption? value,
        bool setRecommendation,
        string recommendationReason,
        bool aiRecommendation,
        bool resetConfiguration)
    {
        // In this unchanged-preset branch the AI flag also requires setRecommendation, unlike the
        // changed branch further down, which uses aiRecommendation as given.
        if (!Set(ref selectedDestinationPreset, value, nameof(SelectedDestinationPreset)))
        {
            DestinationRecommendationText = setRecommendation ? recommendationReason : string.Empty;
            IsAiDestinationRecommendation = setRecommendation && aiRecommendation;
            RaiseSelectionDependentProperties();
            return;
        }

        Raise(nameof(DestinationWriteModes));
        // DestinationWriteModes has just changed with the preset, so a mode the new system does
        // not support falls back to replace-clear.
        if (!DestinationWriteModes.Contains(DestinationWriteMode, StringComparer.OrdinalIgnoreCase))
            DestinationWriteMode = DataSourceRegistry.WriteModeReplaceClear;

        if (resetConfiguration)
        {
            // After a reset, non-local systems get the system name as their instance name, local
            // ones get an empty instance name, and the port takes the registry default for the
            // system. The fields are written directly and raised together by
            // RaiseDestinationConfigurationChanged.
            destinationInstanceName = value == null || string.Equals(value.Category, DataSourceRegistry.CategoryLocal, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.TargetSystem;
            destinationPort = value == null ? string.Empty : DefaultPortForTargetSystem(value.TargetSystem);
            destinationHost = string.Empty;
            destinationDatabase = string.Empty;
            destinationConnectionString = string.Empty;
            destinationUsername = string.Empty;
            destinationPassword = string.Empty;
        }

        DestinationRecommendationText = setRecommendation ? recommendationReason : string.Empty;
        IsAiDestinationRecommendation = aiRecommendation;
        EnsureRouteItems();
        ResetDestinationConnectionTestState();
        RaiseDestinationConfigurationChanged();
        RaiseSelectionDependentProperties();
        Raise(nameof(CanGenerate));
        RaiseReadinessProperties();
    }

    /// <summary>
    /// Rebuilds DestinationRouteItems from the package while keeping the user's names and types for
    /// items whose "targetId::objectName" key already existed. Targets with no mapped objects get
    /// one placeholder object named after the target. Names are unique across all items after
    /// sanitizing.
    /// </summary>
    private void EnsureRouteItems()
    {
        var existingByRouteKey = DestinationRouteItems
            .GroupBy(item => item.SourceRouteKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var defaultType = SelectedDestinationPreset?.DefaultObjectType ?? DeployableRouteItemViewModel.LocalCopyObjectType;
        var allowedTypes = SelectedDestinationPreset?.ObjectTypes ?? DataSourceRegistry.AllObjectTypes;

        DestinationRouteItems.Clear();
        foreach (var target in SelectedDeployableTargets)
        {
            // Objects without mappings are dropped here, so a target whose objects are all
            // unmapped falls back to the placeholder object.
            var sourceObjects = (target.Target.Objects ?? new ObservableCollection<OutputTargetObjectDefinition>())
                .Where(sourceObject => sourceObject != null && sourceObject.Mappings.Count > 0)
                .ToList();
            if (sourceObjects.Count == 0)
            {
                sourceObjects.Add(new OutputTargetObjectDefinition
                {
                    Name = target.Target.Name,
                    ObjectType = defaultType
                });
            }

            foreach (var sourceObject in sourceObjects)
            {
                var routeKey = $"{target.Target.Id}::{sourceObject.Name}";
                // The default name is computed and reserved in usedNames; an existing item that
                // keeps its own name gives its default back first, so a rebuild does not rename it.
                var defaultName = GetDefaultRouteObjectName(target, sourceObject, usedNames);
                if (existingByRouteKey.TryGetValue(routeKey, out var existing))
                {
                    usedNames.Remove(defaultName);
                    // A kept name still passes through EnsureUnique, so it is sanitized and given
                    // a numeric suffix if another item already claimed it.
                    var existingName = EnsureUnique(string.IsNullOrWhiteSpace(existing.DestinationObjectName) ? defaultName : existing.DestinationObjectName, usedNames);
                    var item = new DeployableRouteItemViewModel(target, sourceObject, existingName, existing.DestinationObjectType, allowedTypes);
                    item.SetAllowedObjectTypes(allowedTypes, defaultType);
                    item.PropertyChanged += DestinationRouteItemChanged;
                    DestinationRouteItems.Add(item);
                }
                else
                {
                    // A new item keeps its source object's type only when the preset allows it;
                    // otherwise it gets the preset default, or the local-copy type when no preset
                    // is chosen.
                    var type = sourceObject.ObjectType;
                    if (!allowedTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
                        type = defaultType;

                    var item = new DeployableRouteItemViewModel(target, sourceObject, defaultName, type, allowedTypes);
                    item.PropertyChanged += DestinationRouteItemChanged;
                    DestinationRouteItems.Add(item);
                }
            }
        }

        RaiseSelectionDependentProperties();
    }

    /// <summary>
    /// Only name and type edits on a route item change validity and the summary, so other item
    /// properties do not trigger re-evaluation.
    /// </summary>
    private void DestinationRouteItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeployableRouteItemViewModel.DestinationObjectName) ||
            e.PropertyName == nameof(DeployableRouteItemViewModel.DestinationObjectType))
        {
            RaiseSelectionDependentProperties();
            Raise(nameof(CanGenerate));
            RaiseReadinessProperties();
        }
    }

    /// <summary>
    /// Picks the first non-empty sanitized name from the source object name, then the target name,
    /// then the target system, then the fixed default, and reserves it in usedNames.
    /// </summary>
    private static string GetDefaultRouteObjectName(
        DeployableTargetSelectionViewModel target,
        OutputTargetObjectDefinition? sourceObject,
        HashSet<string> usedNames)
    {
        var defaultName = SanitizeDestinationObjectName(sourceObject?.Name);
        if (string.IsNullOrWhiteSpace(defaultName))
            defaultName = SanitizeDestinationObjectName(target.Target.Name);
        if (string.IsNullOrWhiteSpace(defaultName))
            defaultName = SanitizeDestinationObjectName(target.TargetSystem);
        if (string.IsNullOrWhiteSpace(defaultName))
            defaultName = DeployableRouteItemViewModel.DefaultDestinationObjectName;

        return EnsureUnique(defaultName, usedNames);
    }

    /// <summary>
    /// Sanitizes the value and reserves it in usedNames, adding "_2", "_3" and so on until it is
    /// unused, compared without case. If "Orders" and "Orders_2" are taken, "Orders" becomes
    /// "Orders_3". A value that sanitizes to empty uses the default object name.
    /// </summary>
    private static string EnsureUnique(string value, HashSet<string> usedNames)
    {
        var baseName = SanitizeDestinationObjectName(value);
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = DeployableRouteItemViewModel.DefaultDestinationObjectName;

        if (usedNames.Add(baseName))
            return baseName;

        var suffix = 2;
        var candidate = baseName + "_" + suffix;
        while (!usedNames.Add(candidate))
        {
            suffix++;
            candidate = baseName + "_" + suffix;
        }

        return candidate;
    }

    /// <summary>
    /// Replaces every character that is not a letter, digit or underscore with "_", trims
    /// underscores from both ends, prefixes "_" when the result starts with a digit, and cuts it to
    /// 96 characters. For example, " 9 lives-data " becomes "_9_lives_data", and "---" becomes
    /// empty.
    /// </summary>
    private static string SanitizeDestinationObjectName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var chars = value.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray();
        var sanitized = new string(chars).Trim('_');
        if (string.IsNullOrWhiteSpace(sanitized))
            return string.Empty;

        if (char.IsDigit(sanitized[0]))
            sanitized = "_" + sanitized;

        return sanitized.Length <= 96 ? sanitized : sanitized[..96];
    }

    /// <summary>
    /// Needed because ApplyDestinationPreset and ApplySavedDestinationConfiguration write the
    /// connection backing fields without their setters; this raises every destination property at
    /// once.
    /// </summary>
    private void RaiseDestinationConfigurationChanged()
    {
        Raise(nameof(DestinationTargetSystem));
        Raise(nameof(DestinationTargetSystemBadge));
        Raise(nameof(DestinationTargetKind));
        Raise(nameof(DestinationTargetKindLabel));
        Raise(nameof(DestinationInstanceName));
        Raise(nameof(DestinationHost));
        Raise(nameof(DestinationPort));
        Raise(nameof(DestinationDatabase));
        Raise(nameof(DestinationConnectionString));
        Raise(nameof(DestinationUsername));
        Raise(nameof(DestinationPassword));
        Raise(nameof(IsTestingDestinationConnection));
        Raise(nameof(DestinationConnectionStatus));
        Raise(nameof(DestinationConnectionStatusGlyph));
        Raise(nameof(DestinationConnectionStatusToolTip));
        Raise(nameof(CanTestDestinationConnection));
        Raise(nameof(ShowDestinationConnectionOptions));
    }

    /// <summary>
    /// Raises the properties that depend on the package, the preset and the route items; called
    /// after any of those change.
    /// </summary>
    private void RaiseSelectionDependentProperties()
    {
        Raise(nameof(DestinationRouteSummaryText));
        Raise(nameof(PreflightInputModeDetail));
        Raise(nameof(IsDestinationRouteExecutable));
        Raise(nameof(DestinationRouteCapabilityText));
        Raise(nameof(DestinationRouteCapabilityHelpText));
        Raise(nameof(ShowDestinationRoute));
        Raise(nameof(ShowDestinationConnectionOptions));
    }

    /// <summary>
    /// TargetAws and TargetAzure also raise IsLinuxRidSelectionEnabled because
    /// AnyLinuxTargetSelected counts them as Linux builds. LinuxDeploymentPort clamps into 1 to
    /// 65535, so 0 becomes 1 and 70000 becomes 65535.
    /// </summary>
    public bool TargetWindows { get => targetWindows; set { if (Set(ref targetWindows, value, nameof(TargetWindows))) { Raise(nameof(IsWindowsRidSelectionEnabled)); Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool TargetLinux { get => targetLinux; set { if (Set(ref targetLinux, value, nameof(TargetLinux))) { Raise(nameof(IsLinuxRidSelectionEnabled)); Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool TargetAws { get => targetAws; set { if (Set(ref targetAws, value, nameof(TargetAws))) { Raise(nameof(IsLinuxRidSelectionEnabled)); Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool TargetAzure { get => targetAzure; set { if (Set(ref targetAzure, value, nameof(TargetAzure))) { Raise(nameof(IsLinuxRidSelectionEnabled)); Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool RidWinX64 { get => ridWinX64; set { if (Set(ref ridWinX64, value, nameof(RidWinX64))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool RidWinArm64 { get => ridWinArm64; set { if (Set(ref ridWinArm64, value, nameof(RidWinArm64))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool RidLinuxX64 { get => ridLinuxX64; set { if (Set(ref ridLinuxX64, value, nameof(RidLinuxX64))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool RidLinuxArm64 { get => ridLinuxArm64; set { if (Set(ref ridLinuxArm64, value, nameof(RidLinuxArm64))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool DeployAfterGeneration { get => deployAfterGeneration; set { if (Set(ref deployAfterGeneration, value, nameof(DeployAfterGeneration))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool DeployWindowsAfterGeneration { get => deployWindowsAfterGeneration; set { if (Set(ref deployWindowsAfterGeneration, value, nameof(DeployWindowsAfterGeneration))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string WindowsDeploymentPath { get => windowsDeploymentPath; set { if (Set(ref windowsDeploymentPath, value ?? string.Empty, nameof(WindowsDeploymentPath))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public bool DeployLinuxAfterGeneration { get => deployLinuxAfterGeneration; set { if (Set(ref deployLinuxAfterGeneration, value, nameof(DeployLinuxAfterGeneration))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string LinuxDeploymentHost { get => linuxDeploymentHost; set { if (Set(ref linuxDeploymentHost, value ?? string.Empty, nameof(LinuxDeploymentHost))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string LinuxDeploymentUser { get => linuxDeploymentUser; set { if (Set(ref linuxDeploymentUser, value ?? string.Empty, nameof(LinuxDeploymentUser))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public int LinuxDeploymentPort { get => linuxDeploymentPort; set { if (Set(ref linuxDeploymentPort, Math.Clamp(value, 1, 65535), nameof(LinuxDeploymentPort))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string LinuxDeploymentPath { get => linuxDeploymentPath; set { if (Set(ref linuxDeploymentPath, value ?? string.Empty, nameof(LinuxDeploymentPath))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    /// <summary>
    /// The identity file and the AWS task role are not checked by DeploymentConfigurationReady, so
    /// these two setters do not raise the readiness properties.
    /// </summary>
    public string LinuxDeploymentIdentityFile { get => linuxDeploymentIdentityFile; set => Set(ref linuxDeploymentIdentityFile, value ?? string.Empty, nameof(LinuxDeploymentIdentityFile)); }
    public bool DeployAwsAfterGeneration { get => deployAwsAfterGeneration; set { if (Set(ref deployAwsAfterGeneration, value, nameof(DeployAwsAfterGeneration))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsRegion { get => awsRegion; set { if (Set(ref awsRegion, value ?? string.Empty, nameof(AwsRegion))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsAccountId { get => awsAccountId; set { if (Set(ref awsAccountId, value ?? string.Empty, nameof(AwsAccountId))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsEcrRepository { get => awsEcrRepository; set { if (Set(ref awsEcrRepository, value ?? string.Empty, nameof(AwsEcrRepository))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsEcsCluster { get => awsEcsCluster; set { if (Set(ref awsEcsCluster, value ?? string.Empty, nameof(AwsEcsCluster))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsSubnets { get => awsSubnets; set { if (Set(ref awsSubnets, value ?? string.Empty, nameof(AwsSubnets))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsSecurityGroups { get => awsSecurityGroups; set { if (Set(ref awsSecurityGroups, value ?? string.Empty, nameof(AwsSecurityGroups))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsExecutionRoleArn { get => awsExecutionRoleArn; set { if (Set(ref awsExecutionRoleArn, value ?? string.Empty, nameof(AwsExecutionRoleArn))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AwsTaskRoleArn { get => awsTaskRoleArn; set => Set(ref awsTaskRoleArn, value ?? string.Empty, nameof(AwsTaskRoleArn)); }
    public bool DeployAzureAfterGeneration { get => deployAzureAfterGeneration; set { if (Set(ref deployAzureAfterGeneration, value, nameof(DeployAzureAfterGeneration))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AzureResourceGroup { get => azureResourceGroup; set { if (Set(ref azureResourceGroup, value ?? string.Empty, nameof(AzureResourceGroup))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AzureLocation { get => azureLocation; set { if (Set(ref azureLocation, value ?? string.Empty, nameof(AzureLocation))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AzureEnvironment { get => azureEnvironment; set { if (Set(ref azureEnvironment, value ?? string.Empty, nameof(AzureEnvironment))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AzureApp { get => azureApp; set { if (Set(ref azureApp, value ?? string.Empty, nameof(AzureApp))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    public string AzureAcrName { get => azureAcrName; set { if (Set(ref azureAcrName, value ?? string.Empty, nameof(AzureAcrName))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } } }
    /// <summary>
    /// True when deployment is off. Otherwise each enabled deploy kind needs its platform targeted
    /// and its required fields filled, and at least one kind must be enabled. For example, with
    /// deployment on but all four kinds off, the result is false.
    /// </summary>
    public bool DeploymentConfigurationReady
    {
        get
        {
            if (!DeployAfterGeneration)
                return true;

            if (DeployWindowsAfterGeneration && (!TargetWindows || string.IsNullOrWhiteSpace(WindowsDeploymentPath)))
                return false;

            if (DeployLinuxAfterGeneration && (!TargetLinux ||
                string.IsNullOrWhiteSpace(LinuxDeploymentHost) || string.IsNullOrWhiteSpace(LinuxDeploymentUser) || string.IsNullOrWhiteSpace(LinuxDeploymentPath)))
            {
                return false;
            }

            if (DeployAwsAfterGeneration && (!TargetAws ||
                string.IsNullOrWhiteSpace(AwsRegion) || string.IsNullOrWhiteSpace(AwsAccountId) ||
                string.IsNullOrWhiteSpace(AwsEcrRepository) || string.IsNullOrWhiteSpace(AwsEcsCluster) ||
                string.IsNullOrWhiteSpace(AwsSubnets) || string.IsNullOrWhiteSpace(AwsSecurityGroups) ||
                string.IsNullOrWhiteSpace(AwsExecutionRoleArn)))
            {
                return false;
            }

            if (DeployAzureAfterGeneration && (!TargetAzure ||
                string.IsNullOrWhiteSpace(AzureResourceGroup) || string.IsNullOrWhiteSpace(AzureLocation) ||
                string.IsNullOrWhiteSpace(AzureEnvironment) || string.IsNullOrWhiteSpace(AzureApp) || string.IsNullOrWhiteSpace(AzureAcrName)))
            {
                return false;
            }

            return DeployWindowsAfterGeneration || DeployLinuxAfterGeneration || DeployAwsAfterGeneration || DeployAzureAfterGeneration;
        }
    }
    /// <summary>
    /// Reports disabled, or the number of enabled deploy kinds from 0 to 4 filled into a localized
    /// template.
    /// </summary>
    public string DeploymentSummaryText
    {
        get
        {
            if (!DeployAfterGeneration)
                return LocalizationManager.Instance["Preflight.Deployment.Disabled"];

            var count = (DeployWindowsAfterGeneration ? 1 : 0)
                + (DeployLinuxAfterGeneration ? 1 : 0)
                + (DeployAwsAfterGeneration ? 1 : 0)
                + (DeployAzureAfterGeneration ? 1 : 0);
            return string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance["Preflight.Deployment.Enabled.Template"], count);
        }
    }
    /// <summary>
    /// Copies the deployment fields into an options object. The preferred Linux RID is x64 whenever
    /// RidLinuxX64 is set, and arm64 otherwise.
    /// </summary>
    public DeployableDeploymentOptions GetDeploymentOptions() => new()
    {
        Enabled = DeployAfterGeneration,
        DeployWindows = DeployWindowsAfterGeneration,
        WindowsPath = WindowsDeploymentPath,
        DeployLinux = DeployLinuxAfterGeneration,
        LinuxHost = LinuxDeploymentHost,
        LinuxUser = LinuxDeploymentUser,
        LinuxPort = LinuxDeploymentPort,
        LinuxPath = LinuxDeploymentPath,
        LinuxIdentityFile = LinuxDeploymentIdentityFile,
        DeployAws = DeployAwsAfterGeneration,
        AwsRegion = AwsRegion,
        AwsAccountId = AwsAccountId,
        AwsEcrRepository = AwsEcrRepository,
        AwsEcsCluster = AwsEcsCluster,
        AwsSubnets = AwsSubnets,
        AwsSecurityGroups = AwsSecurityGroups,
        AwsExecutionRoleArn = AwsExecutionRoleArn,
        AwsTaskRoleArn = AwsTaskRoleArn,
        DeployAzure = DeployAzureAfterGeneration,
        AzureResourceGroup = AzureResourceGroup,
        AzureLocation = AzureLocation,
        AzureEnvironment = AzureEnvironment,
        AzureApp = AzureApp,
        AzureAcrName = AzureAcrName,
        PreferredLinuxRid = RidLinuxX64 ? DataSourceExplorer.Constants.DeployableRidValues.LinuxX64 : DataSourceExplorer.Constants.DeployableRidValues.LinuxArm64
    };

    public bool GenerateCsv
    {
        get => generateCsv;
        set
        {
            if (Set(ref generateCsv, value, nameof(GenerateCsv)))
            {
                Raise(nameof(CanGenerate));
                RaiseReadinessProperties();
            }
        }
    }

    public bool GenerateExcel
    {
        get => generateExcel;
        set
        {
            if (Set(ref generateExcel, value, nameof(GenerateExcel)))
            {
                Raise(nameof(CanGenerate));
                RaiseReadinessProperties();
            }
        }
    }

    public bool IncludeConnectionStrings
    {
        get => includeConnectionStrings;
        set => Set(ref includeConnectionStrings, value, nameof(IncludeConnectionStrings));
    }

    public bool EnableLineageArtifacts
    {
        get => enableLineageArtifacts;
        set => Set(ref enableLineageArtifacts, value, nameof(EnableLineageArtifacts));
    }

    public bool EnableRunLease
    {
        get => enableRunLease;
        set => Set(ref enableRunLease, value, nameof(EnableRunLease));
    }

    /// <summary>
    /// The requested value is ANDed with CanEnableResumeFromCheckpoint, so turning it on while
    /// routing is off or in route mode stores false.
    /// </summary>
    public bool EnableResumeFromCheckpoint
    {
        get => enableResumeFromCheckpoint;
        set
        {
            var normalized = value && CanEnableResumeFromCheckpoint;
            Set(ref enableResumeFromCheckpoint, normalized, nameof(EnableResumeFromCheckpoint));
        }
    }

    public bool CanEnableResumeFromCheckpoint =>
        DestinationRoutingEnabled &&
        !string.Equals(DestinationWriteMode, DataSourceRegistry.WriteModeRoute, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clamped to 0 to 10 retries, so 25 is stored as 10 and -1 as 0.
    /// </summary>
    public int TransientRetryCount
    {
        get => transientRetryCount;
        set => Set(ref transientRetryCount, Math.Clamp(value, 0, 10), nameof(TransientRetryCount));
    }

    /// <summary>
    /// Clamped to 100 to 60000 milliseconds, so 50 is stored as 100.
    /// </summary>
    public int TransientRetryDelayMs
    {
        get => transientRetryDelayMs;
        set => Set(ref transientRetryDelayMs, Math.Clamp(value, 100, 60000), nameof(TransientRetryDelayMs));
    }

    public string OutputFolder
    {
        get => outputFolder;
        set { if (Set(ref outputFolder, value, nameof(OutputFolder))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } }
    }

    /// <summary>
    /// Negative values are stored as 0; larger values are kept as given.
    /// </summary>
    public int MaxRowsPerObject
    {
        get => maxRowsPerObject;
        set
        {
            var normalized = value < 0 ? 0 : value;
            if (Set(ref maxRowsPerObject, normalized, nameof(MaxRowsPerObject)))
                Raise(nameof(MaxRowsPerObject));
        }
    }

    public bool HasSchemaCatalogSelections
    {
        get => hasSchemaCatalogSelections;
        set { if (Set(ref hasSchemaCatalogSelections, value, nameof(HasSchemaCatalogSelections))) { Raise(nameof(CanGenerate)); RaiseReadinessProperties(); } }
    }

    /// <summary>
    /// Replaces the available targets and starts the package over. Clearing
    /// SelectedDeployableTargets fires DeployableTargetsChanged. The preset and routing are then
    /// cleared through their backing fields, which skips their setters' recommendation and resume
    /// logic. Each incoming target is added through DeepClone, and a null sequence is treated as
    /// empty.
    /// </summary>
    public void SetOutputTargets(IEnumerable<OutputTargetDefinition> targets)
    {
        AvailableOutputTargets.Clear();
        SelectedDeployableTargets.Clear();
        DestinationRouteItems.Clear();
        ActiveSelectedOutputTarget = null;
        selectedDestinationPreset = null;
        DestinationRecommendationText = string.Empty;
        IsAiDestinationRecommendation = false;
        destinationRoutingEnabled = false;

        foreach (var target in targets ?? Enumerable.Empty<OutputTargetDefinition>())
            AvailableOutputTargets.Add(target.DeepClone());

        if (AvailableOutputTargets.Count > 0)
            SelectedOutputTarget = AvailableOutputTargets[0];

        // With nothing to pick, saved-target mode is turned off, which also disables routing
        // through its setter.
        if (AvailableOutputTargets.Count == 0)
        {
            SelectedOutputTarget = null;
            UseSavedOutputTarget = false;
        }

        Raise(nameof(HasOutputTargets));
        Raise(nameof(ShowDestinationRoute));
        Raise(nameof(ShowDestinationConnectionOptions));
        RaiseSelectionDependentProperties();
        Raise(nameof(CanGenerate));
        RaiseReadinessProperties();
        addSelectedOutputTargetCommand.RaiseCanExecuteChanged();
        removeActiveSelectedOutputTargetCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns each packaged target through DeepClone, in package order.
    /// </summary>
    public IReadOnlyList<OutputTargetDefinition> GetSelectedOutputTargetsSnapshot()
    {
        return SelectedDeployableTargets.Select(target => target.Target.DeepClone()).ToList();
    }

    /// <summary>
    /// Adding a target whose Id is already in the package, compared without case, only focuses the
    /// existing entry; otherwise a new entry is added and made active.
    /// </summary>
    private void AddSelectedOutputTargetToPackage()
    {
        if (SelectedOutputTarget == null)
            return;

        var alreadyExists = SelectedDeployableTargets.FirstOrDefault(target =>
            string.Equals(target.Target.Id, SelectedOutputTarget.Id, StringComparison.OrdinalIgnoreCase));
        if (alreadyExists != null)
        {
            ActiveSelectedOutputTarget = alreadyExists;
            return;
        }

        var viewModel = new DeployableTargetSelectionViewModel(SelectedOutputTarget);
        SelectedDeployableTargets.Add(viewModel);
        ActiveSelectedOutputTarget = viewModel;
    }

    private void RemoveActiveSelectedOutputTargetFromPackage()
    {
        RemoveSelectedOutputTargetCore(ActiveSelectedOutputTarget);
    }

    /// <summary>
    /// After removal, focus moves to the entry now at the same index, or to the last one. For
    /// example, removing index 2 of 3 leaves 2 entries, and Min(2, 1) focuses index 1. Focus is
    /// cleared when the package is empty.
    /// </summary>
    private void RemoveSelectedOutputTargetCore(DeployableTargetSelectionViewModel? selectedTarget)
    {
        if (selectedTarget == null) return;

        var index = SelectedDeployableTargets.IndexOf(selectedTarget);
        if (index < 0) return;

        SelectedDeployableTargets.RemoveAt(index);

        if (ReferenceEquals(ActiveSelectedOutputTarget, selectedTarget))
        {
            ActiveSelectedOutputTarget = SelectedDeployableTargets.Count == 0
                ? null
                : SelectedDeployableTargets[Math.Min(index, SelectedDeployableTargets.Count - 1)];
        }
    }

    /// <summary>
    /// Thin wrappers over the registry, kept as static members of this view model.
    /// </summary>
    public static string DefaultPortForTargetSystem(string? targetSystem)
    {
        return DataSourceRegistry.GetDefaultPort(targetSystem);
    }

    public static string ClassifyTargetSystem(string? targetSystem)
    {
        return DataSourceRegistry.GetCategory(targetSystem);
    }

    public string PreflightInputModeValue =>
        UseSavedOutputTarget
            ? LocalizationManager.Instance[DeployablePreflightCopy.PreflightInputModeSavedValue]
            : LocalizationManager.Instance[DeployablePreflightCopy.PreflightInputModeProfilerValue];

    /// <summary>
    /// In saved-target mode the detail shows the package size; otherwise it shows a fixed
    /// profiler-mode text.
    /// </summary>
    public string PreflightInputModeDetail =>
        UseSavedOutputTarget
            ? string.Format(CultureInfo.CurrentCulture, LocalizationManager.Instance[DeployablePreflightCopy.PreflightInputSavedDetailTemplate], SelectedDeployableTargets.Count)
            : LocalizationManager.Instance[DeployablePreflightCopy.PreflightInputProfilerDetail];

    public string SelectedPlatformCountText =>
        (
            (TargetWindows ? 1 : 0) +
            (TargetLinux ? 1 : 0) +
            (TargetAws ? 1 : 0) +
            (TargetAzure ? 1 : 0)
        ).ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Windows RIDs count only when Windows is targeted, and Linux RIDs only when Linux, AWS or
    /// Azure is targeted. For example, with Windows off, AWS on and both Linux RIDs checked, the
    /// result is "2".
    /// </summary>
    public string SelectedRuntimeIdentifierCountText
    {
        get
        {
            var count = 0;
            if (TargetWindows)
            {
                if (RidWinX64) count++;
                if (RidWinArm64) count++;
            }

            if (AnyLinuxTargetSelected)
            {
                if (RidLinuxX64) count++;
                if (RidLinuxArm64) count++;
            }

            return count.ToString(CultureInfo.CurrentCulture);
        }
    }

    public string SelectedFormatCountText =>
        (
            (GenerateCsv ? 1 : 0) +
            (GenerateExcel ? 1 : 0)
        ).ToString(CultureInfo.CurrentCulture);

    public bool IsPreflightReady => CanGenerate;

    public string DeployablesReadinessTitle =>
        IsPreflightReady
            ? LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessReadyTitle]
            : LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessNotReadyTitle];

    /// <summary>
    /// Tests the same conditions as CanGenerate in a fixed order and returns the hint for the first
    /// one that fails. The not-ready title is the final fallback when none of the listed checks
    /// explains the failure.
    /// </summary>
    public string DeployablesReadinessHint
    {
        get
        {
            if (IsPreflightReady)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessReadyHint];

            if (!TargetWindows && !TargetLinux && !TargetAws && !TargetAzure)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingTarget];

            if (TargetWindows && !HasAnyWindowsRid)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingRid];

            if (AnyLinuxTargetSelected && !HasAnyLinuxRid)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingRid];

            if (string.IsNullOrWhiteSpace(OutputFolder))
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingOutputFolder];

            // Missing materialization means neither file format is chosen and there is no
            // executable route to write into instead.
            if (!GenerateCsv && !GenerateExcel &&
                (!DestinationRoutingEnabled || !IsDestinationRouteExecutable))
            {
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingMaterialization];
            }

            if (DestinationRoutingEnabled && SelectedDestinationPreset == null)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingDestination];

            if (DestinationRoutingEnabled && !IsDestinationRouteExecutable)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessManualDestination];

            if (DestinationRoutingEnabled && !DestinationWriteModes.Contains(DestinationWriteMode, StringComparer.OrdinalIgnoreCase))
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingWriteMode];

            if (DestinationRoutingEnabled && !HasValidDestinationRouteItems)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingRouteObjects];

            if (!DeploymentConfigurationReady)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingDeploymentTarget];

            if (UseSavedOutputTarget && !HasSelectedOutputTargets)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingSelectedTarget];

            if (!UseSavedOutputTarget && !HasSchemaCatalogSelections)
                return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessMissingSelectedTarget];

            return LocalizationManager.Instance[DeployablePreflightCopy.DeployablesReadinessNotReadyTitle];
        }
    }

    /// <summary>
    /// Raised after any input that feeds CanGenerate, so the counts, the readiness texts and the
    /// deployment summary stay in step.
    /// </summary>
    private void RaiseReadinessProperties()
    {
        Raise(nameof(SelectedPlatformCountText));
        Raise(nameof(SelectedRuntimeIdentifierCountText));
        Raise(nameof(SelectedFormatCountText));
        Raise(nameof(IsPreflightReady));
        Raise(nameof(DeployablesReadinessTitle));
        Raise(nameof(DeployablesReadinessHint));
        Raise(nameof(DeploymentConfigurationReady));
        Raise(nameof(DeploymentSummaryText));
    }

    /// <summary>
    /// Generation needs a platform, an output folder, and at least one output (CSV, Excel or an
    /// executable route). Each targeted platform family needs a RID, there must be an input source
    /// (packaged targets or catalog selections), and deployment settings must be ready. Routing
    /// additionally needs saved-target mode, an executable preset, a supported write mode and valid
    /// route items.
    /// </summary>
    public bool CanGenerate =>
        (TargetWindows || TargetLinux || TargetAws || TargetAzure) &&
        !string.IsNullOrWhiteSpace(OutputFolder) &&
        (
            GenerateCsv ||
            GenerateExcel ||
            (DestinationRoutingEnabled && IsDestinationRouteExecutable)
        ) &&
        (!TargetWindows || HasAnyWindowsRid) &&
        (!AnyLinuxTargetSelected || HasAnyLinuxRid) &&
        (
            UseSavedOutputTarget
                ? HasSelectedOutputTargets
                : HasSchemaCatalogSelections
        ) &&
        DeploymentConfigurationReady &&
        (
            !DestinationRoutingEnabled ||
            (UseSavedOutputTarget &&
             SelectedDestinationPreset != null &&
             IsDestinationRouteExecutable &&
             DestinationWriteModes.Contains(DestinationWriteMode, StringComparer.OrdinalIgnoreCase) &&
             HasValidDestinationRouteItems)
        );

    public bool IsWindowsRidSelectionEnabled => TargetWindows;
    public bool IsLinuxRidSelectionEnabled => AnyLinuxTargetSelected;
    /// <summary>
    /// AWS and Azure deployables are built for Linux, so they enable and require the Linux RIDs.
    /// </summary>
    public bool AnyLinuxTargetSelected => TargetLinux || TargetAws || TargetAzure;
    public bool HasAnyWindowsRid => RidWinX64 || RidWinArm64;
    public bool HasAnyLinuxRid => RidLinuxX64 || RidLinuxArm64;

    /// <summary>
    /// Fills an empty output folder with the deployables folder under the desktop, or under My
    /// Documents when no desktop path is available; a folder already set is kept.
    /// </summary>
    public void EnsureDefaultOutputFolder()
    {
        if (!string.IsNullOrWhiteSpace(OutputFolder))
            return;

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        OutputFolder = Path.Combine(desktop, DeployableRoutingConstants.DefaultDeployablesFolderName);
    }

    /// <summary>
    /// Both package commands are usable only in saved-target mode; adding also needs a picked
    /// target and removing needs a focused one.
    /// </summary>
    private bool CanAddSelectedOutputTargetToPackage() => UseSavedOutputTarget && SelectedOutputTarget != null;
    private bool CanRemoveActiveSelectedOutputTargetFromPackage() => UseSavedOutputTarget && ActiveSelectedOutputTarget != null;

    /// <summary>
    /// Runs on every package change. In saved-target mode with no preset yet, it recommends one,
    /// which rebuilds the route items itself. It then rebuilds the route items again in all cases,
    /// so the items always match the package.
    /// </summary>
    private void DeployableTargetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(HasSelectedOutputTargets));
        Raise(nameof(ShowSelectedOutputTargetsRibbon));
        Raise(nameof(ShowDestinationRoute));
        Raise(nameof(ShowDestinationConnectionOptions));
        if (UseSavedOutputTarget &&
            SelectedDeployableTargets.Count > 0 &&
            SelectedDestinationPreset == null)
        {
            ApplyRecommendationFromPackage();
        }

        EnsureRouteItems();
        RaiseSelectionDependentProperties();
        Raise(nameof(CanGenerate));
        RaiseReadinessProperties();
        removeActiveSelectedOutputTargetCommand.RaiseCanExecuteChanged();
    }

}
