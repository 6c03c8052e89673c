/*
 * Profiles the chosen data-source trees, can ask an AI provider for a narrative, and turns the
 * result into bound texts, overlap and destination lists, a Markdown report and draft output
 * targets. AnalyzeAsync drives the main path: it resets every result property, runs
 * DataIntelligenceProfiler with progress reports, then hands the result to ApplyResult, which
 * fills the collections and picks a destination. Picking a destination rebuilds the relational
 * design preview and may push a route suggestion to the caller. _lastResult is the state that the
 * preview, overlap and draft-target code read afterwards. Provider settings are saved to
 * AiSettingsStore on every edit.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using AppUpdates;
using DataSourceExplorer.AI;
using DataSourceExplorer.Services;
using Microsoft.Win32;

namespace DataSourceExplorer;

public sealed partial class AiAdvisorViewModel : ViewModelBase
{
    /// <summary>
    /// Roots handed to the profiler on every analysis; the constructor copies the input into a
    /// list, so later changes to the caller's sequence are not seen here.
    /// </summary>
    private readonly IReadOnlyList<DataSourceNodeViewModel> _roots;
    private readonly ConnectorRegistry _connectors;
    /// <summary>
    /// Receives the finished draft targets; CreateDraftTargets calls it only when at least one
    /// target was built.
    /// </summary>
    private readonly Action<IReadOnlyList<OutputTargetDefinition>> _applyDraftTargets;
    /// <summary>
    /// Optional callback taking a canonical target-system name, a reason and a score; while it is
    /// null no route suggestion is ever sent and CanSendBestRouteToDeployables stays false.
    /// </summary>
    private readonly Action<string, string, double>? _applyDeployableRouteSuggestion;
    private readonly DataIntelligenceProfiler _profiler;
    /// <summary>
    /// Used for model listing, health checks and narrative enhancement; connection details are
    /// passed on each call through CurrentConnection.
    /// </summary>
    private readonly AiDataIntelligenceAgent _agent = new(null);
    /// <summary>
    /// Loaded once in the constructor and changed in place; SaveUiSettings writes the whole object
    /// back.
    /// </summary>
    private readonly AiSettings _settings;
    /// <summary>
    /// Cancellation source for the running analysis: AnalyzeAsync disposes the old one and creates
    /// a new one per run, and CancelAnalysis signals it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Result of the last analysis, or null before the first run and while a new run is in
    /// progress; the preview, overlap presentation and draft-target builders all read it.
    /// </summary>
    private AiAnalysisResult? _lastResult;

    /// <summary>
    /// Working copies of the provider settings; _endpoint and _modelName hold the values being
    /// edited for the profile of _selectedProviderKind and are reloaded from _settings when the
    /// provider changes.
    /// </summary>
    private AiProviderKind _selectedProviderKind;
    private string _endpoint;
    private string _modelName;
    private bool _useAi;
    private bool _allowOnlineAi;
    private bool _isBusy;
    private int _progressPercent;
    private bool _showPossibleOverlaps;
    private AiDestinationRecommendation? _selectedDestination;
    /// <summary>
    /// Stays null until first read; the getter then falls back to the Raw option.
    /// </summary>
    private RelationalNormalizationModeOption? _selectedRelationalNormalizationMode;

    public AiAdvisorViewModel(
        IEnumerable<DataSourceNodeViewModel> roots,
        ConnectorRegistry connectors,
        Action<IReadOnlyList<OutputTargetDefinition>> applyDraftTargets,
        Action<string, string, double>? applyDeployableRouteSuggestion = null)
    {
        // Without an AI entitlement the constructor throws, so the view model cannot be created;
        // the message is the localized license text.
        if (!ActivationService.Instance.HasAiEntitlement)
            throw new InvalidOperationException(LocalizationManager.Instance[LocalizationKeys.AiAdvisorLicenseRequired]);

        _roots = roots?.ToList() ?? [];
        _connectors = connectors;
        _applyDraftTargets = applyDraftTargets;
        _applyDeployableRouteSuggestion = applyDeployableRouteSuggestion;
        _profiler = new DataIntelligenceProfiler(_connectors);
        // Settings must be loaded before the provider and its profile are read below.
        _settings = AiSettingsStore.Load();

        _selectedProviderKind = _settings.Provider;
        var profile = _settings.GetProfile(_selectedProviderKind);
        _endpoint = profile.Endpoint;
        _modelName = profile.Model;
        // Same rule the UseAi setter applies: the saved switch counts only together with the
        // entitlement.
        _useAi = _settings.UseAi && ActivationService.Instance.HasAiEntitlement;
        _allowOnlineAi = _settings.AllowOnlineAi;

        // Runs before the commands are created, so ApiKeyStatusText already matches the loaded
        // provider when the view binds.
        RefreshCredentialStatus();

        // Each CanExecute predicate reads IsBusy, FullReportText or the destination state;
        // RefreshCommands re-queries them when those change.
        TestAiCommand = new AsyncRelayCommand(TestAiAsync, CanTestAi);
        LoadModelsCommand = new AsyncRelayCommand(LoadModelsAsync, CanLoadModels);
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, CanAnalyze);
        CancelCommand = new RelayCommand(CancelAnalysis, CanCancel);
        CopyReportCommand = new RelayCommand(CopyReport, CanCopyReport);
        ExportReportCommand = new RelayCommand(ExportReport, CanExportReport);
        CreateDraftTargetsCommand = new RelayCommand(CreateDraftTargets, CanCreateDraftTargetsNow);
        SelectDestinationCommand = new RelayCommand<AiDestinationRecommendation>(SelectDestination, d => d is not null);
        SendBestRouteToDeployablesCommand = new RelayCommand(SendBestRouteToDeployables, CanSendBestRouteToDeployablesNow);
        // These localized texts replace the English defaults of the backing fields; LogicalModel
        // and ConfidenceText keep their field defaults until the first analysis.
        ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorProgressReady];
        SummaryText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
        AiNarrativeDisplayText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
        MigrationPlanDisplayText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
        ArchitectureReasoning = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
        OverlapStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
        RelationalDesignPreviewText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAnalyzeToPreviewDatabaseDesign];
    }

    public IReadOnlyList<AiProviderOption> ProviderOptions => AiProviderCatalog.Options;

    /// <summary>
    /// Filled by LoadModelsAsync and emptied on every provider change, since a fetched list belongs
    /// to one provider.
    /// </summary>
    public ObservableCollection<string> AvailableModels { get; } = [];

    public AiProviderOption SelectedProvider
    {
        get => AiProviderCatalog.Get(_selectedProviderKind);
        set
        {
            // Null and reselecting the current provider are ignored, so a no-op selection causes
            // no settings write.
            if (value is null || value.Kind == _selectedProviderKind) return;
            // Must run before _selectedProviderKind changes: SaveProfileFromFields writes into the
            // profile of the current kind, so calling it afterwards would copy the old provider's
            // endpoint and model into the new provider's profile.
            SaveProfileFromFields();
            _selectedProviderKind = value.Kind;
            _settings.Provider = _selectedProviderKind;

            var profile = _settings.GetProfile(_selectedProviderKind);
            _endpoint = profile.Endpoint;
            _modelName = profile.Model;
            AvailableModels.Clear();
            Raise(nameof(SelectedProvider));
            Raise(nameof(Endpoint));
            Raise(nameof(ModelName));
            Raise(nameof(IsOnlineProvider));
            Raise(nameof(ShowApiKeyControls));
            Raise(nameof(ProviderBadgeText));
            Raise(nameof(ProviderPrivacyText));
            // Credential status depends on the provider kind, so it is recomputed after the
            // switch; SaveUiSettings then persists the new provider together with its profile.
            RefreshCredentialStatus();
            SaveUiSettings();
        }
    }

    /// <summary>
    /// Depends on both the provider kind and the endpoint, which is why the Endpoint setter
    /// re-raises this and the two texts built from it.
    /// </summary>
    public bool IsOnlineProvider => AiProviderClient.IsProviderReachable(_selectedProviderKind, Endpoint);
    public bool ShowApiKeyControls => _selectedProviderKind != AiProviderKind.Local;
    /// <summary>
    /// Four outcomes: Local with a reachable endpoint gets the compatibility label and Local
    /// otherwise the plain local label; any other provider gets the online or compatible-online
    /// prefix, then the "using" text and the provider's display name.
    /// </summary>
    public string ProviderBadgeText => _selectedProviderKind == AiProviderKind.Local
        ? (IsOnlineProvider ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorProviderLocalCompat] : LocalizationManager.Instance[LocalizationKeys.AiAdvisorProviderLocal])
        : (IsOnlineProvider ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorProviderOnlinePrefixKey] : LocalizationManager.Instance[LocalizationKeys.AiAdvisorProviderCompatibleOnlinePrefixKey]) + LocalizationManager.Instance[LocalizationKeys.AiAdvisorProviderUsingPrefix] + SelectedProvider.DisplayName;

    public string ProviderPrivacyText => IsOnlineProvider
        ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorPrivacyOnline]
        : LocalizationManager.Instance[LocalizationKeys.AiAdvisorPrivacyLocal];

    public string Endpoint
    {
        get => _endpoint;
        set
        {
            // Null is stored as an empty string, and settings are saved only when the value
            // actually changed.
            if (Set(ref _endpoint, value ?? string.Empty, nameof(Endpoint)))
            {
                Raise(nameof(IsOnlineProvider));
                Raise(nameof(ProviderBadgeText));
                Raise(nameof(ProviderPrivacyText));
                SaveUiSettings();
            }
        }
    }

    public string ModelName
    {
        get => _modelName;
        set
        {
            if (Set(ref _modelName, value ?? string.Empty, nameof(ModelName)))
                SaveUiSettings();
        }
    }

    public bool UseAi
    {
        get => _useAi;
        set
        {
            // The stored value is the request ANDed with the entitlement, so asking for true
            // without an entitlement leaves it false.
            if (Set(ref _useAi, value && ActivationService.Instance.HasAiEntitlement, nameof(UseAi)))
                SaveUiSettings();
        }
    }

    public bool AllowOnlineAi
    {
        get => _allowOnlineAi;
        set
        {
            if (Set(ref _allowOnlineAi, value, nameof(AllowOnlineAi)))
                SaveUiSettings();
        }
    }

    private string _apiKeyStatusText = string.Empty;
    public string ApiKeyStatusText
    {
        get => _apiKeyStatusText;
        private set => Set(ref _apiKeyStatusText, value);
    }

    public void SaveApiKey(string apiKey)
    {
        // Local providers need no key, so both key methods return without touching AiSecretStore
        // for them.
        if (_selectedProviderKind == AiProviderKind.Local) return;
        AiSecretStore.SetApiKey(_selectedProviderKind, apiKey);
        RefreshCredentialStatus();
    }

    public void ClearApiKey()
    {
        if (_selectedProviderKind == AiProviderKind.Local) return;
        AiSecretStore.ClearApiKey(_selectedProviderKind);
        RefreshCredentialStatus();
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value, nameof(IsBusy)))
            {
                // Every command's availability depends on IsBusy, so all CanExecute predicates are
                // re-queried whenever it flips.
                Raise(nameof(CanAnalyze));
                Raise(nameof(CanCancel));
                RefreshCommands();
            }
        }
    }

    public int ProgressPercent
    {
        get => _progressPercent;
        // Clamped to 0..100: a report of 120 is stored as 100 and -5 as 0.
        private set => Set(ref _progressPercent, Math.Clamp(value, 0, 100));
    }

    /// <summary>
    /// These English defaults are replaced by localized text in the constructor.
    /// </summary>
    private string _progressText = "Ready.";
    public string ProgressText
    {
        get => _progressText;
        private set => Set(ref _progressText, value);
    }

    private string _summaryText = "No data has been analyzed yet.";
    public string SummaryText
    {
        get => _summaryText;
        private set => Set(ref _summaryText, value);
    }

    private string _logicalModel = "Not analyzed";
    public string LogicalModel
    {
        get => _logicalModel;
        private set => Set(ref _logicalModel, value);
    }

    private string _confidenceText = "0%";
    public string ConfidenceText
    {
        get => _confidenceText;
        private set => Set(ref _confidenceText, value);
    }

    private string _architectureReasoning = "Run an analysis to see why this logical storage model was recommended.";
    public string ArchitectureReasoning
    {
        get => _architectureReasoning;
        private set => Set(ref _architectureReasoning, value);
    }

    private string _migrationPlanDisplayText = "Run an analysis to generate a phased migration plan.";
    public string MigrationPlanDisplayText
    {
        get => _migrationPlanDisplayText;
        private set => Set(ref _migrationPlanDisplayText, value);
    }

    private string _aiNarrativeDisplayText = "Online AI narrative will appear here when AI is enabled.";
    public string AiNarrativeDisplayText
    {
        get => _aiNarrativeDisplayText;
        private set => Set(ref _aiNarrativeDisplayText, value);
    }

    private string _fullReportText = string.Empty;
    public string FullReportText
    {
        get => _fullReportText;
        private set
        {
            // Copy and export are enabled only for a non-blank report, so a change re-queries the
            // commands.
            if (Set(ref _fullReportText, value, nameof(FullReportText)))
                RefreshCommands();
        }
    }

    private string _statsText = string.Empty;
    public string StatsText
    {
        get => _statsText;
        private set => Set(ref _statsText, value);
    }

    private string _aiStatusText = string.Empty;
    public string AiStatusText
    {
        get => _aiStatusText;
        private set => Set(ref _aiStatusText, value);
    }

    /// <summary>
    /// Holds either the confirmed overlaps alone or the wider shortlist, depending on
    /// ShowPossibleOverlaps; ApplyOverlapPresentation rebuilds it.
    /// </summary>
    public ObservableCollection<AiOverlapFinding> Overlaps { get; } = new();

    public bool ShowPossibleOverlaps
    {
        get => _showPossibleOverlaps;
        set
        {
            // Toggling rebuilds the list from _lastResult; before any analysis it only resets the
            // status text to not analyzed.
            if (Set(ref _showPossibleOverlaps, value, nameof(ShowPossibleOverlaps)))
                ApplyOverlapPresentation();
        }
    }

    private string _overlapStatusText = string.Empty;
    public string OverlapStatusText
    {
        get => _overlapStatusText;
        private set => Set(ref _overlapStatusText, value);
    }

    /// <summary>
    /// Filled by ApplyResult in rank order and cleared at the start of each analysis.
    /// </summary>
    public ObservableCollection<AiDestinationRecommendation> Destinations { get; } = new();

    public AiDestinationRecommendation? SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            // A changed selection refreshes the relational flags and the preview, then re-queries
            // the two commands that depend on the destination.
            if (Set(ref _selectedDestination, value, nameof(SelectedDestination)))
            {
                Raise(nameof(CanAnalyze));
                Raise(nameof(CanCancel));
                Raise(nameof(IsRelationalDestinationSelected));
                Raise(nameof(RelationalDesignDestinationText));
                UpdateRelationalDesignPreview();
                if (CreateDraftTargetsCommand is RelayCommand createDraftTargets)
                    createDraftTargets.RaiseCanExecuteChanged();
                if (SendBestRouteToDeployablesCommand is RelayCommand sendBestRoute)
                    sendBestRoute.RaiseCanExecuteChanged();

                // Each non-null selection whose target system DataSourceRegistry knows is pushed
                // to the route callback at once, including the automatic pick made by ApplyResult;
                // SendBestRouteToDeployables sends the same values but also reports a status and
                // shows a message.
                if (value is not null && _applyDeployableRouteSuggestion is not null && DataSourceRegistry.Exists(value.TargetSystem))
                {
                    var normalized = DataSourceRegistry.GetName(value.TargetSystem);
                    // A blank reason is replaced by the localized fallback formatted with the
                    // canonical name.
                    var deployableReason = string.IsNullOrWhiteSpace(value.Reason)
                        ? string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorRouteToDeployablesFallback], normalized)
                        : value.Reason;
                    _applyDeployableRouteSuggestion(normalized, deployableReason, value.Score);
                }
            }
        }
    }

    /// <summary>
    /// The list is built once, so the default chosen in SelectedRelationalNormalizationMode is one
    /// of the items the combo box shows.
    /// </summary>
    public IReadOnlyList<RelationalNormalizationModeOption> RelationalNormalizationModes { get; } =
    [
        new RelationalNormalizationModeOption(
            NormalizationMode.Raw,
            LocalizationManager.Instance[LocalizationKeys.AiAdvisorNormalizationModeRawTitle],
            LocalizationManager.Instance[LocalizationKeys.AiAdvisorNormalizationModeRawDescription]),
        new RelationalNormalizationModeOption(
            NormalizationMode.ThreeNF,
            LocalizationManager.Instance[LocalizationKeys.AiAdvisorNormalizationMode3nfTitle],
            LocalizationManager.Instance[LocalizationKeys.AiAdvisorNormalizationMode3nfDescription]),
        new RelationalNormalizationModeOption(
            NormalizationMode.BoyceCoddNormalForm,
            LocalizationManager.Instance[LocalizationKeys.AiAdvisorNormalizationModeBcnfTitle],
            LocalizationManager.Instance[LocalizationKeys.AiAdvisorNormalizationModeBcnfDescription])
    ];

    public RelationalNormalizationModeOption SelectedRelationalNormalizationMode
    {
        // The getter never returns null: the first read picks the Raw entry of
        // RelationalNormalizationModes, which the list above contains.
        get => _selectedRelationalNormalizationMode ??= RelationalNormalizationModes.First(m => m.Key == NormalizationMode.Raw);
        set
        {
            // Null is ignored so a cleared combo box cannot remove the choice.
            if (value is null) return;
            if (Set(ref _selectedRelationalNormalizationMode, value, nameof(SelectedRelationalNormalizationMode)))
            {
                Raise(nameof(RelationalNormalizationModeDescription));
                // A mode change only touches the preview; draft targets read the mode when
                // CreateDraftTargets runs.
                UpdateRelationalDesignPreview();
            }
        }
    }

    public string RelationalNormalizationModeDescription => SelectedRelationalNormalizationMode.Description;

    private string _relationalDesignPreviewText = "Analyze to preview the proposed database design.";
    public string RelationalDesignPreviewText
    {
        get => _relationalDesignPreviewText;
        private set => Set(ref _relationalDesignPreviewText, value);
    }

    public bool IsRelationalDestinationSelected
    {
        get
        {
            if (SelectedDestination is null)
                return false;

            // The target system is first normalized through DataSourceRegistry, and only the
            // PlatformNames.SqlServer and PlatformNames.MySqlMariaDb names count as relational,
            // compared case-insensitively.
            var targetSystem = DataSourceRegistry.GetName(SelectedDestination.TargetSystem);
            return targetSystem.Equals(PlatformNames.SqlServer, StringComparison.OrdinalIgnoreCase)
                || targetSystem.Equals(PlatformNames.MySqlMariaDb, StringComparison.OrdinalIgnoreCase);
        }
    }

    public string RelationalDesignDestinationText => SelectedDestination?.TargetSystem ?? LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoDestinationSelected];

    /// <summary>
    /// False before any analysis: with a null _lastResult the lifted comparison with 0 is false.
    /// The two Now methods wrap these properties as CanExecute delegates.
    /// </summary>
    public bool CanCreateDraftTargets => !IsBusy && SelectedDestination is not null && _lastResult?.ObjectCount > 0;
    private bool CanCreateDraftTargetsNow() => CanCreateDraftTargets;
    /// <summary>
    /// Needs the callback, a selection and a target system that DataSourceRegistry can resolve.
    /// </summary>
    public bool CanSendBestRouteToDeployables => !IsBusy && _applyDeployableRouteSuggestion is not null && SelectedDestination is not null && DataSourceRegistry.Exists(SelectedDestination.TargetSystem);
    private bool CanSendBestRouteToDeployablesNow() => CanSendBestRouteToDeployables;

    public ICommand TestAiCommand { get; }
    public ICommand LoadModelsCommand { get; }
    public ICommand AnalyzeCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CopyReportCommand { get; }
    public ICommand ExportReportCommand { get; }
    public ICommand CreateDraftTargetsCommand { get; }
    public ICommand SelectDestinationCommand { get; }
    public ICommand SendBestRouteToDeployablesCommand { get; }

    private async Task LoadModelsAsync()
    {
        // The entitlement is read from ActivationService again here, not cached from construction.
        if (!ActivationService.Instance.HasAiEntitlement)
            throw new InvalidOperationException(LocalizationManager.Instance[LocalizationKeys.AiAdvisorLicenseRequired]);
        // IsBusy disables the other commands until the finally block clears it, even when the
        // request throws.
        IsBusy = true;
        try
        {
            ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorChecking];
            var models = await _agent.ListModelsAsync(CurrentConnection());
            AvailableModels.Clear();
            foreach (var model in models)
                AvailableModels.Add(model);
            // A blank model name is filled with the first returned model; a name the user already
            // entered is kept.
            if (string.IsNullOrWhiteSpace(ModelName) && AvailableModels.Count > 0) ModelName = AvailableModels[0];
            AiStatusText = models.Count == 0 ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoModelsReturned] : string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorFoundModelsFormat], models.Count);
            ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorProgressReady];
        }
        finally { IsBusy = false; }
    }

    private async Task TestAiAsync()
    {
        if (!ActivationService.Instance.HasAiEntitlement)
            throw new InvalidOperationException(LocalizationManager.Instance[LocalizationKeys.AiAdvisorLicenseRequired]);
        IsBusy = true;
        try
        {
            ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorChecking];
            // health.Message is shown in every case; only the progress text differs between
            // success and failure.
            var health = await _agent.TestAsync(CurrentConnection());
            AiStatusText = health.Message;
            ProgressText = health.Success ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorReady] : LocalizationManager.Instance[LocalizationKeys.AiAdvisorCheckFailed];
        }
        finally { IsBusy = false; }
    }

    private async Task AnalyzeAsync()
    {
        if (!ActivationService.Instance.HasAiEntitlement)
            throw new InvalidOperationException(LocalizationManager.Instance[LocalizationKeys.AiAdvisorLicenseRequired]);
        // The previous source is disposed before replacement, so CancelAnalysis always signals the
        // current run.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        IsBusy = true;
        ProgressPercent = 0;
        // _lastResult is cleared first so any preview or overlap refresh triggered by the resets
        // below falls back to the not-analyzed texts.
        _lastResult = null;
        Overlaps.Clear();
        // Written to the backing field so the setter does not rebuild the overlap list; the
        // explicit Raise keeps the binding in step.
        _showPossibleOverlaps = false;
        Raise(nameof(ShowPossibleOverlaps));
        OverlapStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
        Destinations.Clear();
        // Going through the setter resets the relational flags and preview; with a null value no
        // route suggestion is sent.
        SelectedDestination = null;
        AiStatusText = string.Empty;
        FullReportText = string.Empty;
        StatsText = string.Empty;
        LogicalModel = "Not analyzed";
        ConfidenceText = "0%";
        SummaryText = ArchitectureReasoning = MigrationPlanDisplayText = AiNarrativeDisplayText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];

        try
        {
            // Progress<T> captures the synchronization context when constructed, so OnProgress
            // runs on the UI thread while the profiler works.
            var progress = new Progress<AiProgress>(OnProgress);
            // ConfigureAwait(true) resumes on the captured context, so the bound properties and
            // ObservableCollections below are changed from the UI thread.
            var result = await _profiler.AnalyzeAsync(_roots, progress, _cts.Token).ConfigureAwait(true);
            _lastResult = result;

            // With AI enabled but zero profiled sources no enhancement is tried and AiStatusText
            // stays empty.
            if (UseAi && _lastResult.SourceCount > 0)
            {
                // An online provider is called only when AllowOnlineAi is set; otherwise the
                // deterministic result is kept and the privacy message is shown.
                if (IsOnlineProvider && !AllowOnlineAi)
                {
                    AiStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorOnlineBlockedByPrivacy];
                }
                else
                {
                    // Fixed progress value for the enhancement step, which follows the profiler's
                    // own reports.
                    ProgressPercent = 94;
                    ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAskingOurAi];
                    try
                    {
                        // The English name of the current UI culture is passed to EnhanceAsync as
                        // its inflection argument.
                        var inflection = LocalizationManager.Instance.Culture.EnglishName;
                        _lastResult.AiNarrative = await _agent.EnhanceAsync(_lastResult, CurrentConnection(), inflection, _cts.Token);
                        AiStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorEnhancementComplete];
                    }
                    catch (Exception ex)
                    {
                        // Any exception from enhancement, cancellation included, is caught here
                        // and shown; the deterministic result is still applied below without a
                        // narrative.
                        AiStatusText = string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorEnhancementFailedFormat], ex.Message);
                    }
                }
            }
            else if (!UseAi)
            {
                AiStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorDeterministicResultNoAiRequested];
            }

            // Applied whether enhancement ran, was skipped or failed.
            ApplyResult(_lastResult);
            ProgressPercent = 100;
            ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAnalysisComplete];
        }
        catch (OperationCanceledException)
        {
            // Reached when the profiler observes cancellation; the texts reset above keep their
            // not-analyzed values.
            ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAnalysisCancelled];
        }
        catch (Exception ex)
        {
            ProgressText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAnalysisFailed];
            AiStatusText = ex.Message;
            // The failure is logged through AppLog as well as shown in AiStatusText.
            AppLog.Error(LocalizationKeys.AiAdvisorAnalysisFailed, ex, LocalizationKeys.AiAdvisorUnhandledException);
        }
        finally
        {
            // IsBusy is cleared on success, failure and cancellation alike, which re-enables the
            // commands.
            IsBusy = false;
            Raise(nameof(CanAnalyze));
            Raise(nameof(CanCancel));
        }
    }

    private void CancelAnalysis()
    {
        // Only signals the token; AnalyzeAsync's handlers update the texts.
        _cts?.Cancel();
    }

    private void ApplyResult(AiAnalysisResult result)
    {
        // The possible-overlaps view starts switched on when nothing is confirmed but candidates
        // exist, e.g. 0 confirmed and 4 candidates shows the 4 candidates.
        _showPossibleOverlaps = result.Overlaps.Count == 0 && result.OverlapCandidates.Count > 0;
        Raise(nameof(ShowPossibleOverlaps));
        ApplyOverlapPresentation(result);

        Destinations.Clear();
        // Rank ascending, ties broken by the higher score.
        foreach (var d in result.Architecture.Destinations.OrderBy(d => d.Rank).ThenByDescending(d => d.Score))
            Destinations.Add(d);
        // Prefers the first destination DataSourceRegistry can resolve, else the first by rank,
        // else null for an empty list; the setter then updates the preview and may send a route
        // suggestion.
        SelectedDestination = Destinations.FirstOrDefault(d => DataSourceRegistry.Exists(d.TargetSystem))
                              ?? Destinations.FirstOrDefault();

        StatsText = $"{result.SourceCount} · {result.ObjectCount} · {result.FieldCount}";
        LogicalModel = result.Architecture.LogicalModel;
        // P0 formats the fraction as a whole percentage, so 0.873 shows as 87 percent in the
        // current culture's style.
        ConfidenceText = result.Architecture.Confidence.ToString("P0");
        ArchitectureReasoning = result.Architecture.Reasoning;

        // Only the first confirmed overlap's score is shown, which matches the profiler's ordering
        // of overlaps.
        var overlapSummary = result.Overlaps.Count > 0
            ? string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorPossibleDuplicateSummaryFormat], result.Overlaps.Count, result.Overlaps[0].Score.ToString("P0"))
            : result.OverlapCandidates.Count > 0
                ? string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoStrongOverlapsButCandidatesFormat], result.OverlapCandidates.Count)
                : LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoStrongOverlapsFound];

        SummaryText = $"Inspected {result.SourceCount} sources with {result.ObjectCount} objects and {result.FieldCount} fields. {overlapSummary} Deterministic fit: {result.Architecture.LogicalModel}, confidence {result.Architecture.Confidence:P0}.";
        MigrationPlanDisplayText = BuildMigrationStepsText(result.MigrationSteps);
        // Also refreshed here because the setter skips its refresh when the selection did not
        // change, for example when no destination was returned.
        UpdateRelationalDesignPreview();
        AiNarrativeDisplayText = BuildNarrativeText(result.AiNarrative);
        // The FullReportText setter re-queries the commands, which enables copy and export.
        FullReportText = BuildReport(result);
        Raise(nameof(CanAnalyze));
        Raise(nameof(CanCancel));
    }

    private void ApplyOverlapPresentation(AiAnalysisResult? result = null)
    {
        // ApplyResult passes the result explicitly; the ShowPossibleOverlaps setter relies on the
        // _lastResult fallback.
        var current = result ?? _lastResult;
        Overlaps.Clear();

        if (current is null)
        {
            OverlapStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNotAnalyzed];
            return;
        }

        // The shortlist is the candidate list when it has entries, otherwise the confirmed list.
        var shortlist = current.OverlapCandidates.Count > 0
            ? current.OverlapCandidates
            : current.Overlaps;

        var visibleOverlaps = ShowPossibleOverlaps ? shortlist : current.Overlaps;
        foreach (var overlap in visibleOverlaps)
            Overlaps.Add(overlap);

        var confirmedCount = current.Overlaps.Count;
        var candidateCount = shortlist.Count;
        // Example: 2 confirmed and 5 candidates leave 3 remaining candidates for the
        // strong-overlaps message; Math.Max keeps it at 0 when candidates were fewer than
        // confirmed.
        var remainingCandidateCount = Math.Max(0, candidateCount - confirmedCount);

        if (candidateCount == 0)
        {
            OverlapStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoInspectableOverlaps];
            return;
        }

        // Candidates exist but none is confirmed, so only the candidate count is reported.
        if (confirmedCount == 0)
        {
            OverlapStatusText = string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoStrongMatchesFoundFormat], candidateCount);
            return;
        }

        if (ShowPossibleOverlaps)
        {
            OverlapStatusText = string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorShowingLikelyAndPossibleOverlapsFormat], candidateCount, confirmedCount);
            return;
        }

        OverlapStatusText = string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorShowingStrongOverlapsFormat], confirmedCount, remainingCandidateCount);
    }

    private void CopyReport()
    {
        // A blank report is not copied to the clipboard.
        if (!string.IsNullOrWhiteSpace(FullReportText))
            Clipboard.SetText(FullReportText);
    }

    private void ExportReport()
    {
        if (string.IsNullOrWhiteSpace(FullReportText))
            return;
        // The suggested file name carries the local date and time to the second, so repeated
        // exports get distinct names.
        var dialog = new SaveFileDialog
        {
            Title = LocalizationManager.Instance[LocalizationKeys.AiAdvisorExportReportDialogTitle],
            Filter = LocalizationManager.Instance[LocalizationKeys.AiAdvisorExportReportMarkdownFilter],
            FileName = $"DataSourceExplorer_AI_Report_{DateTime.Now:yyyyMMdd_HHmmss}.md"
        };

        if (dialog.ShowDialog() is true)
            File.WriteAllText(dialog.FileName, FullReportText, Encoding.UTF8);
    }

    private void CreateDraftTargets()
    {
        // Returns quietly when there is no result or the CanCreateDraftTargets conditions no
        // longer hold.
        if (_lastResult is null || !CanCreateDraftTargets || SelectedDestination is null)
            return;

        var modeKey = SelectedRelationalNormalizationMode.Key;
        // The normalized builder is used only for a relational destination with a mode other than
        // Raw; every other case gets the plain cluster-based targets.
        var drafts = IsRelationalDestinationSelected && !string.Equals(modeKey, NormalizationMode.Raw, StringComparison.OrdinalIgnoreCase)
            ? BuildNormalizedDraftTargets(_lastResult, SelectedDestination, modeKey)
            : BuildDraftTargets(_lastResult, SelectedDestination);

        if (drafts.Count == 0)
        {
            MessageBox.Show(LocalizationManager.Instance[LocalizationKeys.AiAdvisorDraftTargetsNone], LocalizationManager.Instance[LocalizationKeys.DialogTitleDraftTargets], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _applyDraftTargets(drafts);
        MessageBox.Show(
            string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorDraftTargetsCreatedFormat], drafts.Count),
            LocalizationManager.Instance[LocalizationKeys.DialogTitleDraftTargets], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SelectDestination(AiDestinationRecommendation? destination)
    {
        // Null parameters are ignored, as the command's CanExecute predicate also rejects them.
        if (destination is not null)
            SelectedDestination = destination;
    }

    private void SendBestRouteToDeployables()
    {
        if (SelectedDestination is null || _applyDeployableRouteSuggestion is null)
            return;

        var destination = SelectedDestination;
        if (!DataSourceRegistry.Exists(destination.TargetSystem))
            return;

        var canonicalName = DataSourceRegistry.GetName(destination.TargetSystem);
        var reason = string.IsNullOrWhiteSpace(destination.Reason)
            ? string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorRouteToDeployablesFallback], canonicalName)
            : destination.Reason;

        _applyDeployableRouteSuggestion(canonicalName, reason, destination.Score);
        // Unlike the automatic push in the SelectedDestination setter, this path also reports the
        // send in AiStatusText and a message box.
        AiStatusText = string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorSendRouteStatusFormat], canonicalName);
        MessageBox.Show(AiStatusText, LocalizationManager.Instance[LocalizationKeys.DialogTitleDraftTargets], MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void UpdateRelationalDesignPreview()
    {
        // Checks run in order: no result, no destination, non-relational destination, Raw mode;
        // each shows its own text and only the last case builds a design.
        if (_lastResult is null)
        {
            RelationalDesignPreviewText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAnalyzeToPreviewDatabaseDesign];
            return;
        }

        if (SelectedDestination is null)
        {
            RelationalDesignPreviewText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoDestinationSelected];
            return;
        }

        if (!IsRelationalDestinationSelected)
        {
            RelationalDesignPreviewText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorPreviewAvailableForSqlAndMySql];
            return;
        }

        if (string.Equals(SelectedRelationalNormalizationMode.Key, NormalizationMode.Raw, StringComparison.OrdinalIgnoreCase))
        {
            RelationalDesignPreviewText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorRawPreservesSourceTables];
            return;
        }

        // The design is rebuilt on every refresh with the same builder CreateDraftTargets uses, so
        // the preview shows what would be created.
        var target = BuildNormalizedDraftTargets(_lastResult, SelectedDestination, SelectedRelationalNormalizationMode.Key).FirstOrDefault();
        if (target is null)
        {
            RelationalDesignPreviewText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorAnalyzeToPreviewDatabaseDesign];
            return;
        }

        var builder = new StringBuilder();
        builder.AppendLine(string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorDesignPreviewTablesAndRelationsHeaderFormat], target.Objects.Count, target.Relationships.Count));
        builder.AppendLine();

        // At most 16 tables and 16 foreign keys are listed, while the header reports the full
        // counts.
        foreach (var obj in target.Objects.Take(16))
        {
            // The first mapping flagged as primary key is shown; tables without one omit that
            // part.
            var pk = obj.Mappings.FirstOrDefault(m => m.IsPrimaryKey)?.TargetField;
            builder.Append("- ").Append(obj.Name).Append(" · ").Append(obj.Mappings.Count).Append(" columns (").Append(LocalizationManager.Instance[LocalizationKeys.AiAdvisorDesignPreviewColumnsLabel]).Append(')');
            if (!string.IsNullOrWhiteSpace(pk))
                builder.Append(" · primary key ").Append(pk);
            builder.AppendLine();
        }

        if (target.Relationships.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorDesignPreviewForeignKeysLabel] + ":");
            foreach (var rel in target.Relationships.Take(16))
                builder.AppendLine("- " + rel.DisplayLabel);
        }

        // Trim drops the trailing line break left by the last AppendLine.
        RelationalDesignPreviewText = builder.ToString().Trim();
    }

    /// <summary>
    /// Splits each object of the plain draft into a root table and child tables, one per group of
    /// nested source paths, then links them with foreign keys and relationships.
    /// </summary>
    private static List<OutputTargetDefinition> BuildNormalizedDraftTargets(AiAnalysisResult result, AiDestinationRecommendation destination, string modeKey)
    {
        // Starts from the first cluster-based target; with no base target there is nothing to
        // normalize.
        var baseTarget = BuildDraftTargets(result, destination).FirstOrDefault();
        if (baseTarget is null)
            return [];

        // Id, name and target system are carried over, and the chosen mode is recorded on the new
        // target.
        var normalizedTarget = new OutputTargetDefinition
        {
            Id = baseTarget.Id,
            Name = baseTarget.Name,
            TargetSystem = baseTarget.TargetSystem,
            NormalizationMode = modeKey
        };

        // Shared by all tables of this target, so root and child names never collide;
        // SanitizeObjectName renames a clash using the destination's target system as prefix.
        var usedObjectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var originalObject in baseTarget.Objects)
        {
            var primaryTableName = SanitizeObjectName(originalObject.Name, destination.TargetSystem, usedObjectNames);
            var rootObject = new OutputTargetObjectDefinition
            {
                Name = primaryTableName,
                ObjectType = "Table"
            };

            // Mappings whose source path has several segments are grouped by the first segment,
            // case-insensitively, while single-segment mappings stay on the root table;
            // "Address.City" and "address/Zip" both land in the Address group.
            var childGroups = new Dictionary<string, List<(OutputTargetFieldMapping Mapping, string[] Segments)>>(StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in originalObject.Mappings)
            {
                var segments = SplitValueSegments(mapping.SourceFieldOrDocument);
                if (segments.Length > 1)
                {
                    if (!childGroups.TryGetValue(segments[0], out var items))
                    {
                        items = [];
                        childGroups[segments[0]] = items;
                    }

                    items.Add((mapping, segments));
                    continue;
                }

                rootObject.Mappings.Add(mapping.DeepClone());
            }

            // BCNF turns every group into a child table, even a one-column group; other modes need
            // at least two mappings, so under 3NF a lone "Address.City" folds back into the root.
            var splitThreshold = string.Equals(modeKey, NormalizationMode.BoyceCoddNormalForm, StringComparison.OrdinalIgnoreCase) ? 1 : 2;
            // Groups are handled in key order, so child names and their uniqueness suffixes come
            // out the same for the same input.
            foreach (var group in childGroups.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                if (group.Value.Count < splitThreshold)
                {
                    foreach (var item in group.Value)
                        rootObject.Mappings.Add(item.Mapping.DeepClone());
                    continue;
                }

                // A child table is named after its root plus the group key, e.g. Customers and
                // group Address give Customers_Address.
                var childTableName = SanitizeObjectName(primaryTableName + "_" + group.Key, destination.TargetSystem, usedObjectNames);
                var childObject = new OutputTargetObjectDefinition
                {
                    Name = childTableName,
                    ObjectType = "Table"
                };

                foreach (var item in group.Value)
                {
                    var mapping = item.Mapping.DeepClone();
                    // The column name joins the remaining segments with underscores, so
                    // "Address.Geo.Lat" becomes Geo_Lat; a column named exactly
                    // AiTypeNames.IntIdColumnName is also flagged as primary key.
                    mapping.TargetField = NormalizeFieldName(string.Join('_', item.Segments.Skip(1)));
                    mapping.IsPrimaryKey = mapping.IsPrimaryKey || mapping.TargetField.Equals(AiTypeNames.IntIdColumnName, StringComparison.OrdinalIgnoreCase);
                    childObject.Mappings.Add(mapping);
                }

                // The key is looked up among the root mappings present now, which are the
                // single-segment ones plus groups folded back earlier in the loop; with no key
                // found the child is added without a foreign key or relationship.
                var rootPk = FindPrimaryKeyMapping(rootObject);
                if (rootPk is not null)
                {
                    var foreignKeyMapping = rootPk.DeepClone();
                    // The foreign key column is named table_key, e.g. Customers_Id for root key
                    // Id, is non-nullable and references Customers.Id.
                    foreignKeyMapping.TargetField = NormalizeFieldName(primaryTableName + "_" + rootPk.TargetField);
                    foreignKeyMapping.IsPrimaryKey = false;
                    foreignKeyMapping.IsForeignKey = true;
                    foreignKeyMapping.IsNullable = false;
                    foreignKeyMapping.References = primaryTableName + "." + rootPk.TargetField;

                    // It goes first among the child's columns unless a column of that name already
                    // exists; the relationship below is recorded either way.
                    if (!childObject.Mappings.Any(m => string.Equals(m.TargetField, foreignKeyMapping.TargetField, StringComparison.OrdinalIgnoreCase)))
                        childObject.Mappings.Insert(0, foreignKeyMapping);

                    // Recorded as many-to-one from child to root, with the repeated-value-split
                    // basis and a fixed confidence of 0.95.
                    normalizedTarget.Relationships.Add(new OutputTargetRelationshipDefinition
                    {
                        FromObject = childTableName,
                        FromField = foreignKeyMapping.TargetField,
                        ToObject = primaryTableName,
                        ToField = rootPk.TargetField,
                        Cardinality = RelationshipCardinality.ManyToOne,
                        Confidence = 0.95d,
                        Basis = NormalizationStrategyNames.RepeatedValueSplit
                    });
                }

                normalizedTarget.Objects.Add(childObject);
            }

            // A root left with no columns, because every mapping moved into child tables, gets a
            // copy of the first original mapping so the table is not empty.
            if (rootObject.Mappings.Count == 0)
            {
                foreach (var firstMapping in originalObject.Mappings.Take(1))
                    rootObject.Mappings.Add(firstMapping.DeepClone());
            }

            // The root is added after its children; the final sort below places tables.
            normalizedTarget.Objects.Add(rootObject);
        }

        // Second pass: foreign keys carried over from the source fields also become relationships,
        // unless one already exists from that table and column, such as a link created by the
        // split above.
        foreach (var obj in normalizedTarget.Objects)
        {
            foreach (var mapping in obj.Mappings.Where(m => m.IsForeignKey))
            {
                var reference = ParseReference(mapping.References);
                if (reference is null)
                    continue;

                if (normalizedTarget.Relationships.Any(r => r.FromObject.Equals(obj.Name, StringComparison.OrdinalIgnoreCase)
                                                         && r.FromField.Equals(mapping.TargetField, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A parent matches by exact name or by a name ending in "_" plus the referenced
                // name, which covers names prefixed by SanitizeObjectName; references that resolve
                // to no table are skipped.
                var parent = normalizedTarget.Objects.FirstOrDefault(o => o.Name.Equals(reference.Value.ParentName, StringComparison.OrdinalIgnoreCase)
                                                                         || o.Name.EndsWith("_" + reference.Value.ParentName, StringComparison.OrdinalIgnoreCase));
                if (parent is null)
                    continue;

                // The parent's own spelling of the column is preferred; if none matches, the
                // referenced name is used as written.
                var parentField = parent.Mappings.FirstOrDefault(m => m.TargetField.Equals(reference.Value.FieldName, StringComparison.OrdinalIgnoreCase))?.TargetField
                                  ?? reference.Value.FieldName;

                // Source-declared references get a fixed confidence of 0.99.
                normalizedTarget.Relationships.Add(new OutputTargetRelationshipDefinition
                {
                    FromObject = obj.Name,
                    FromField = mapping.TargetField,
                    ToObject = parent.Name,
                    ToField = parentField,
                    Cardinality = RelationshipCardinality.ManyToOne,
                    Confidence = 0.99d,
                    Basis = RelationshipBasis.SourceReferenceImplementation
                });
            }
        }

        // Tables with fewer outgoing relationships come first, then by name, so tables without
        // foreign keys precede the child tables that point at them; the preview lists tables in
        // this order.
        normalizedTarget.Objects = new ObservableCollection<OutputTargetObjectDefinition>(
            normalizedTarget.Objects
                .OrderBy(o => normalizedTarget.Relationships.Count(r => r.FromObject.Equals(o.Name, StringComparison.OrdinalIgnoreCase)))
                .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase));

        return [normalizedTarget];
    }

    /// <summary>
    /// Falls back in three steps: an explicit primary-key flag, then a column named exactly
    /// AiTypeNames.IntIdColumnName, then one ending with it, all case-insensitive; null when
    /// nothing matches.
    /// </summary>
    private static OutputTargetFieldMapping? FindPrimaryKeyMapping(OutputTargetObjectDefinition obj)
        => obj.Mappings.FirstOrDefault(m => m.IsPrimaryKey)
           ?? obj.Mappings.FirstOrDefault(m => m.TargetField.Equals(AiTypeNames.IntIdColumnName, StringComparison.OrdinalIgnoreCase))
           ?? obj.Mappings.FirstOrDefault(m => m.TargetField.EndsWith(AiTypeNames.IntIdColumnName, StringComparison.OrdinalIgnoreCase));

    private static string[] SplitValueSegments(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return [];

        // Bracketed parts are removed before splitting on dots and slashes, so "Orders[0].Total"
        // gives Orders and Total, and empty pieces as in "a//b" are dropped; blank input yields an
        // empty array.
        return Regex.Replace(value, @"\[[^\]]*\]", string.Empty)
            .Split(['.', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static (string ParentName, string FieldName)? ParseReference(string? reference)
    {
        var normalized = (reference ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return null;

        // Splits at the last dot, so "dbo.Customers.Id" gives dbo.Customers and Id; with no dot,
        // or a dot at either end, the whole string is the parent and AiTypeNames.IntIdColumnName
        // is assumed as the column. Blank input gives null.
        var separator = normalized.LastIndexOf('.');
        return separator <= 0 || separator >= normalized.Length - 1
            ? (normalized, AiTypeNames.IntIdColumnName)
            : (normalized[..separator], normalized[(separator + 1)..]);
    }

    private static string ResolveTargetObjectType(string? targetSystem)
        => DataSourceRegistry.GetDefaultObjectType(targetSystem);

    /// <summary>
    /// Builds one draft target by clustering profiled objects that overlap strongly into shared
    /// tables and mapping every member's fields into that table.
    /// </summary>
    private static List<OutputTargetDefinition> BuildDraftTargets(AiAnalysisResult result, AiDestinationRecommendation destination)
    {
        // At most 80 objects, in source order and only those with at least one field, take part.
        var flatMappings = result.Sources
            .SelectMany(source => source.Objects.Select(objectProfile => (Source: source, Object: objectProfile)))
            .Where(entry => entry.Object.Fields.Count > 0)
            .Take(80)
            .ToList();

        if (flatMappings.Count == 0)
            return [];

        // parent is a union-find forest over those entries: each index starts as its own root, and
        // merged entries share a root that stands for one output table.
        var parent = Enumerable.Range(0, flatMappings.Count).ToArray();
        // Keys are source name plus qualified object name, the form overlap findings use; if two
        // entries share a key, the later index wins.
        var mappingLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < flatMappings.Count; index++)
            mappingLookup[BuildProfileStableId(flatMappings[index].Source.SourceName, flatMappings[index].Object.QualifiedName)] = index;

        // Walks to the root and halves the path on the way, pointing each visited node at its
        // grandparent so later lookups stay short.
        static int Find(int[] parentValues, int index)
        {
            while (parentValues[index] != index)
            {
                parentValues[index] = parentValues[parentValues[index]];
                index = parentValues[index];
            }

            return index;
        }

        // Attaches the right root under the left root; entries already in the same cluster are
        // left alone.
        void Union(int left, int right)
        {
            var leftRoot = Find(parent, left);
            var rightRoot = Find(parent, right);
            if (leftRoot == rightRoot)
                return;

            parent[rightRoot] = leftRoot;
        }

        // Only overlaps scoring at least 0.68 merge objects, and findings naming objects outside
        // the 80 entries are skipped. Example: entries 0, 1 and 2 with one 0.72 overlap between 0
        // and 2 give clusters {0, 2} and {1}.
        foreach (var overlap in result.Overlaps.Where(o => o.Score >= 0.68d))
        {
            if (!mappingLookup.TryGetValue(BuildProfileStableId(overlap.SourceA, overlap.ObjectA), out var left))
                continue;
            if (!mappingLookup.TryGetValue(BuildProfileStableId(overlap.SourceB, overlap.ObjectB), out var right))
                continue;
            Union(left, right);
        }

        // Clusters are ordered largest first, ties by the widest member object, and at most 32
        // become tables.
        var groupedClusters = flatMappings
            .Select((entry, index) => new { Index = index, Entry = entry })
            .GroupBy(x => Find(parent, x.Index))
            .Select(group => group.Select(x => x.Entry).ToList())
            .OrderByDescending(group => group.Count)
            .ThenByDescending(group => group.Max(item => item.Object.Fields.Count))
            .Take(32)
            .ToList();

        var drafts = new List<OutputTargetDefinition>();
        // The loop runs once for the single destination, so at most one target is returned.
        foreach (var target in new[] { destination })
        {
            var outputTarget = new OutputTargetDefinition
            {
                Name = LocalizationManager.Instance[LocalizationKeys.AiAdvisorDraftTargetNamePrefix] + target.TargetSystem,
                TargetSystem = target.TargetSystem
            };

            var usedObjectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var cluster in groupedClusters)
            {
                // The member with the most fields names the table, ties going to the shorter
                // object name; a taken name is prefixed with that member's source name.
                var winning = cluster
                    .OrderByDescending(item => item.Object.Fields.Count)
                    .ThenBy(item => item.Object.Name.Length)
                    .First();
                var rawTableName = SanitizeObjectName(winning.Object.Name, winning.Source.SourceName, usedObjectNames);

                var objectDefinition = new OutputTargetObjectDefinition
                {
                    Name = rawTableName,
                    ObjectType = ResolveTargetObjectType(target.TargetSystem)
                };

                // Each member's stable id maps to its own set of used column names, so target
                // names are made unique per member; seenFieldKeys skips a field already taken from
                // the same member under the same trimmed name.
                var clusterFieldOwners = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var seenFieldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var member in cluster)
                {
                    var memberStableId = BuildProfileStableId(member.Source, member.Object);
                    if (!clusterFieldOwners.TryGetValue(memberStableId, out var usedColumnNames))
                    {
                        usedColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        clusterFieldOwners[memberStableId] = usedColumnNames;
                    }

                    // At most 80 fields per member are mapped.
                    foreach (var field in member.Object.Fields.Take(80))
                    {
                        var sourceFieldKey = memberStableId + LocalizationKeys.AiAdvisorCharColon + field.Name.Trim();
                        if (!seenFieldKeys.Add(sourceFieldKey))
                            continue;

                        // A clash gets a numeric suffix, e.g. a second Id becomes Id_2; the name
                        // is recorded right after because MakeUniqueName does not add it.
                        var targetField = MakeUniqueName(NormalizeFieldName(field.Name), usedColumnNames);
                        usedColumnNames.Add(targetField);

                        // The mapping keeps the source type, name, object, schema and kind with
                        // the field's type, nullability, key flags and reference, which the
                        // normalized builder later splits and clones.
                        objectDefinition.Mappings.Add(new OutputTargetFieldMapping
                        {
                            DataSourceType = member.Source.SourceType.ToString(),
                            DataSourceName = member.Source.SourceName,
                            SourceTableOrDocument = member.Object.Name,
                            SourceFieldOrDocument = field.Name,
                            TargetField = targetField,
                            DataType = field.DataType,
                            IsNullable = field.IsNullable,
                            IsPrimaryKey = field.IsPrimaryKey,
                            IsForeignKey = field.IsForeignKey,
                            References = field.References,
                            SourceSchema = member.Object.Schema,
                            SourceTableKind = member.Object.Kind
                        });
                    }
                }

                // Clusters that produced no mappings add no table.
                if (objectDefinition.Mappings.Count == 0)
                    continue;

                outputTarget.Objects.Add(objectDefinition);
            }

            if (outputTarget.Objects.Count > 0)
                drafts.Add(outputTarget);
        }

        return drafts;
    }

    /// <summary>
    /// Two-part id of source name and object name, matching how overlap findings name objects;
    /// trimming keeps stray spaces from breaking the match.
    /// </summary>
    private static string BuildProfileStableId(string sourceName, string objectName)
        => sourceName.Trim() + LocalizationKeys.AiAdvisorCharColon + objectName.Trim();

    /// <summary>
    /// Five-part id of source type, source name, schema, kind and object name, with null parts
    /// treated as empty; used to tell cluster members apart when tracking their fields.
    /// </summary>
    private static string BuildProfileStableId(AiSourceProfile source, AiObjectProfile objectProfile)
        => string.Join(
            LocalizationKeys.AiAdvisorCharColon,
            source.SourceType.ToString().Trim(),
            source.SourceName.Trim(),
            (objectProfile.Schema ?? string.Empty).Trim(),
            (objectProfile.Kind ?? string.Empty).Trim(),
            (objectProfile.Name ?? string.Empty).Trim());

    /// <summary>
    /// A blank name becomes AiDefaultNames.UnnamedObject. The first free suffix from 2 upward is
    /// used, so with Id and Id_2 taken, Id yields Id_3; the result is not added to usedNames.
    /// </summary>
    private static string MakeUniqueName(string value, HashSet<string> usedNames)
    {
        var candidate = string.IsNullOrWhiteSpace(value) ? AiDefaultNames.UnnamedObject : value.Trim();
        if (!usedNames.Contains(candidate))
            return candidate;

        var counter = 2;
        while (usedNames.Contains($"{candidate}_{counter}"))
            counter++;

        return $"{candidate}_{counter}";
    }

    /// <summary>
    /// Adds the sanitized name when it is free; otherwise tries prefix_value, then prefix_value_2,
    /// _3 and so on, adding whichever it returns. With Customers taken and prefix Crm the result is
    /// Crm_Customers. Blank values fall back to "table".
    /// </summary>
    private static string SanitizeObjectName(string value, string prefix, HashSet<string> usedObjectNames)
    {
        var candidate = SanitizeIdentifier(value, "table");
        if (usedObjectNames.Add(candidate))
            return candidate;

        var prefixed = SanitizeIdentifier(prefix + "_" + value, candidate);
        var unique = prefixed;
        var counter = 2;
        while (!usedObjectNames.Add(unique))
            unique = prefixed + "_" + counter++;

        return unique;
    }

    private static string NormalizeFieldName(string value)
        => SanitizeIdentifier(value, AiDefaultNames.UnnamedObject);

    private static string SanitizeIdentifier(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        // Every character other than a letter, digit or underscore becomes an underscore and outer
        // underscores are trimmed; a value made only of symbols falls back.
        var cleaned = new string(value.Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray()).Trim('_');
        if (string.IsNullOrWhiteSpace(cleaned))
            cleaned = fallback;

        // A leading digit gets an underscore prefix and the result is cut to 96 characters, so "9
        // Lives-Count" becomes 9_Lives_Count and then _9_Lives_Count.
        if (char.IsDigit(cleaned[0]))
            cleaned = "_" + cleaned;

        return cleaned.Length > 96 ? cleaned[..96] : cleaned;
    }

    private static string BuildMigrationStepsText(IEnumerable<string>? steps)
    {
        // Blank steps are dropped and the rest numbered from 1, so Copy, blank, Verify gives "1.
        // Copy" and "2. Verify" on separate lines.
        var buffer = (steps ?? Enumerable.Empty<string>())
            .Where(step => !string.IsNullOrWhiteSpace(step))
            .ToList();

        return buffer.Count == 0
            ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoMigrationStepsReturned]
            : string.Join(Environment.NewLine, buffer.Select((step, index) => (index + 1) + ". " + step));
    }

    private static string BuildNarrativeText(AiNarrativeResult? narrative)
    {
        if (narrative is null)
            return LocalizationManager.Instance[LocalizationKeys.AiAdvisorNoAiNarrativeReturned];

        // Sections follow a fixed order and each is left out when empty; the final Trim removes
        // the trailing blank line.
        var builder = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(narrative.ExecutiveSummary))
        {
            builder.AppendLine(narrative.ExecutiveSummary.Trim());
            builder.AppendLine();
        }

        AppendNarrativeSection(builder, LocalizationManager.Instance[LocalizationKeys.AiAdvisorNarrativeRepetitionInsightsHeader], narrative.RepetitionInsights);

        if (!string.IsNullOrWhiteSpace(narrative.LogicalModelReasoning))
        {
            builder.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorNarrativeLogicalModelReasoningHeader]);
            builder.AppendLine(narrative.LogicalModelReasoning.Trim());
            builder.AppendLine();
        }

        AppendNarrativeSection(builder, LocalizationManager.Instance[LocalizationKeys.AiAdvisorNarrativeWhySelectedDestinationsHeader], narrative.DestinationReasoning);
        AppendNarrativeSection(builder, LocalizationManager.Instance[LocalizationKeys.AiAdvisorNarrativeRisksToReviewHeader], narrative.Risks);
        AppendNarrativeSection(builder, LocalizationManager.Instance[LocalizationKeys.AiAdvisorNarrativeMigrationStepsHeader], narrative.MigrationSteps);

        return builder.ToString().Trim();
    }

    private static void AppendNarrativeSection(StringBuilder builder, string heading, IEnumerable<string>? items)
    {
        // Blank items are filtered first, so a section made only of blanks produces no heading at
        // all.
        var buffer = (items ?? Enumerable.Empty<string>())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();
        if (buffer.Count == 0)
            return;

        builder.AppendLine(heading);
        foreach (var item in buffer)
            builder.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorBulletCharDash] + item.Trim());
        builder.AppendLine();
    }

    private static string BuildReport(AiAnalysisResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportExportTitle]);
        // The "u" format writes the universal sortable date-time pattern.
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportGeneratedAtPrefix] + $"{result.GeneratedAt:u}");
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportOfflineLocalNote]);
        sb.AppendLine();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportSourcesPrefix] + $"{result.SourceCount}");
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportObjectsPrefix] + $"{result.ObjectCount}");
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportFieldsPrefix] + $"{result.FieldCount}");
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportOverlapsConfirmedPrefix] + $"{result.Overlaps.Count}");
        // The including-candidates figure is the larger of the two list counts.
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportOverlapsIncludingCandidatesPrefix] + $"{Math.Max(result.OverlapCandidates.Count, result.Overlaps.Count)}");
        sb.AppendLine();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportSourceProfilesHeader]);
        foreach (var source in result.Sources)
            sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorBulletCharDash] + $"{source.SourceName} / {source.SourceType}: {source.Objects.Count} objects, {source.FieldCount} fields, {source.ProfileNote}");
        sb.AppendLine();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportOverlapFindingsHeader]);
        // With no confirmed overlaps up to 20 candidates are listed; otherwise up to 30 confirmed
        // overlaps and no candidates.
        if (result.Overlaps.Count == 0)
        {
            sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportNoStrongOverlaps]);
            if (result.OverlapCandidates.Count > 0)
            {
                sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportClosestPossibleOverlapsHeader]);
                foreach (var overlap in result.OverlapCandidates.Take(20))
                    sb.AppendLine($"- candidate {overlap.Score:P0}: {overlap.SourceA}.{overlap.ObjectA} with {overlap.SourceB}.{overlap.ObjectB} ({overlap.Reason})");
            }
        }
        else
        {
            foreach (var overlap in result.Overlaps.Take(30))
                sb.AppendLine($"- {overlap.Score:P0}: {overlap.SourceA}.{overlap.ObjectA} with {overlap.SourceB}.{overlap.ObjectB} ({overlap.Reason})");
        }
        sb.AppendLine();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportLogicalModelHeader]);
        sb.AppendLine($"{result.Architecture.LogicalModel} · {result.Architecture.Confidence:P0}");
        sb.AppendLine(result.Architecture.Reasoning);
        sb.AppendLine();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportRecommendedDestinationsHeader]);
        foreach (var destination in result.Architecture.Destinations)
            sb.AppendLine($"{destination.Rank}. {destination.TargetSystem} - {destination.Role} - {destination.Score:P0}: {destination.Reason}");
        sb.AppendLine();
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportMigrationPlanHeader]);
        // Steps are numbered as returned here, blank ones included, unlike
        // BuildMigrationStepsText.
        foreach (var s in result.MigrationSteps.Select((step, index) => (index + 1) + ". " + step))
            sb.AppendLine(s);
        sb.AppendLine();
        // The narrative section appears only when enhancement returned a narrative.
        if (result.AiNarrative is not null)
        {
            sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportOnlineConsultantNarrativeHeader]);
            sb.AppendLine(BuildNarrativeText(result.AiNarrative));
            sb.AppendLine();
        }
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportPrivacyNoteHeader]);
        sb.AppendLine(LocalizationManager.Instance[LocalizationKeys.AiAdvisorReportPrivacyNoteBody]);
        return sb.ToString();
    }

    /// <summary>
    /// Built fresh per request, so edits to the endpoint, model or stored key take effect on the
    /// next call.
    /// </summary>
    private AiProviderConnection CurrentConnection() => new()
    {
        Provider = _selectedProviderKind,
        Endpoint = Endpoint,
        Model = ModelName,
        ApiKey = AiSecretStore.GetApiKey(_selectedProviderKind)
    };

    /// <summary>
    /// Copies the edited endpoint and model into the profile of the current provider kind; nothing
    /// is persisted until AiSettingsStore.Save runs.
    /// </summary>
    private void SaveProfileFromFields()
    {
        var profile = _settings.GetProfile(_selectedProviderKind);
        profile.Endpoint = Endpoint;
        profile.Model = ModelName;
    }

    /// <summary>
    /// Runs on every provider, endpoint, model or switch change, so each edit is written to the
    /// store immediately.
    /// </summary>
    private void SaveUiSettings()
    {
        SaveProfileFromFields();
        _settings.Provider = _selectedProviderKind;
        _settings.UseAi = UseAi;
        _settings.AllowOnlineAi = AllowOnlineAi;
        AiSettingsStore.Save(_settings);
    }

    private void RefreshCredentialStatus()
    {
        // Checks run in order: Local needs no key; a provider whose key is optional and has none
        // stored shows optional; a key from the environment names its variable; otherwise it
        // reports whether a key is saved.
        if (_selectedProviderKind == AiProviderKind.Local)
        {
            ApiKeyStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorApiKeyNotRequired];
            return;
        }

        if (!AiProviderCatalog.Get(_selectedProviderKind).RequiresApiKey && !AiSecretStore.HasApiKey(_selectedProviderKind))
        {
            ApiKeyStatusText = LocalizationManager.Instance[LocalizationKeys.AiAdvisorApiKeyOptional];
            return;
        }

        if (AiSecretStore.IsUsingEnvironmentApiKey(_selectedProviderKind))
        {
            var variable = AiProviderCatalog.GetApiKeyEnvironmentVariable(_selectedProviderKind);
            ApiKeyStatusText = string.Format(LocalizationManager.Instance[LocalizationKeys.AiAdvisorApiKeyUsingEnvVarFormat], variable);
            return;
        }

        ApiKeyStatusText = AiSecretStore.HasApiKey(_selectedProviderKind)
            ? LocalizationManager.Instance[LocalizationKeys.AiAdvisorApiKeySavedOnPc]
            : LocalizationManager.Instance[LocalizationKeys.AiAdvisorApiKeyMissing];
    }

    private void RefreshCommands()
    {
        // Only commands of the expected concrete types are refreshed; the pattern matches skip any
        // other type.
        if (TestAiCommand is AsyncRelayCommand testCommand) testCommand.RaiseCanExecuteChanged();
        if (LoadModelsCommand is AsyncRelayCommand loadModels) loadModels.RaiseCanExecuteChanged();
        if (AnalyzeCommand is AsyncRelayCommand analyze) analyze.RaiseCanExecuteChanged();
        if (CancelCommand is RelayCommand cancel) cancel.RaiseCanExecuteChanged();
        if (CopyReportCommand is RelayCommand copy) copy.RaiseCanExecuteChanged();
        if (ExportReportCommand is RelayCommand export) export.RaiseCanExecuteChanged();
        if (CreateDraftTargetsCommand is RelayCommand draftTargets) draftTargets.RaiseCanExecuteChanged();
        if (SendBestRouteToDeployablesCommand is RelayCommand routeToDeployables) routeToDeployables.RaiseCanExecuteChanged();
    }

    private bool CanTestAi() => !IsBusy;
    private bool CanLoadModels() => !IsBusy;
    private bool CanAnalyze() => !IsBusy;
    private bool CanCancel() => IsBusy;
    private bool CanCopyReport() => !string.IsNullOrWhiteSpace(FullReportText);
    private bool CanExportReport() => !string.IsNullOrWhiteSpace(FullReportText);

    private void OnProgress(AiProgress progress)
    {
        // Runs on the UI thread through the Progress instance made in AnalyzeAsync;
        // ProgressPercent clamps the reported value.
        ProgressPercent = progress.Percent;
        ProgressText = progress.Message;
    }
}
