/*
 * Serves as the main window's view-model. The constructor combines built-in and plugin discovery
 * providers and connectors, creates every command, loads settings, starts the first endpoint
 * refresh and check without awaiting them, and only then attaches the collection-change handlers.
 * Selection flows downward through the properties. Picking a tree node resolves its containing
 * data source and clears the table list when that source changes. Picking a table clears its
 * columns and preview and starts loading its data, and picking a preview row rebuilds the field
 * list. Setters raise dependent properties and refresh command CanExecute state, and several of
 * them persist settings through SaveSettings.
 */
using System;
using System.Data;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Input;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;
using ClosedXML.Excel;
using MySqlConnector;
using DataSourceExplorer.Services;
using System.Windows;

namespace DataSourceExplorer;

/// <summary>
/// Main window view-model.  Responsibilities:
///   - Hold tree of data source nodes
///   - Loads plugin DLLs at startup (PluginLoader) and registers their providers + connectors
///   - Expose commands (TestConnection, LoadTables, RunSampleQuery)
///   - Expose observable state (SelectedNode, Tables, PreviewRows)
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Loaded once in the constructor, before anything else, because both the discovery providers
    /// and the connectors are taken from it.
    /// </summary>
    private readonly PluginCatalog pluginCatalog;
    /// <summary>
    /// Built from the six built-in providers followed by any plugin providers, in that order.
    /// </summary>
    private readonly DiscoveryOrchestrator discoveryOrchestrator;
    /// <summary>
    /// Built from the plugin connectors plus a remote connector, which is null unless the container
    /// engine settings are enabled.
    /// </summary>
    private readonly DataSourceExplorer.Services.ConnectorRegistry connectorRegistry;
    private bool hasUnsavedChanges;
    private string? pendingStatus;
    /// <summary>
    /// Holds the task of the first RefreshEndpointsAsync call, which the constructor starts with
    /// the lifetime cancellation token and does not await.
    /// </summary>
    private readonly Task initializationTask;
    private const int MaxTargetHistory = 24;
    /// <summary>
    /// Same value as the literal 5 used elsewhere in this class as the fallback refresh interval:
    /// the initial refreshSeconds, the PopulateRefreshIntervals argument and the interval setters'
    /// defaults.
    /// </summary>
    private const int defaultRefreshSeconds = 5;
    private const int CassandraTypeValue = 30;
    private const string customSourcesRootKey = "CustomSourcesRoot";
    private const string customSourceIdKey = "CustomSourceId";
    private DateTimeOffset? lastCheckedAt;
    private string? selectedTargetName;
    private string? lastSearchText;
    private double? lastDurationSeconds;
    private DataView? outputView;
    private DataCatalogEntry? selectedCatalogEntry;
    private OutputDataColumnConfig? selectedOutputColumn;
    private TableInfo? selectedTableInfo;
    private DataView? previewDataView;
    private DataRowView? selectedPreviewRowView;
    private int selectedRowIndex;
    private DataSourceNodeViewModel? selectedNodeModel;
    private TargetKindOption? selectedTargetKindOption;
    private LocalEndpointRefreshIntervalOption? selectedRefreshIntervalOption;
    private readonly ObservableCollection<LanguageOption> languageOptions;
    private LanguageOption? selectedLanguage;
    private bool isDarkMode;
    private bool isRefreshing;

    private readonly ICommand discoverCommand;
    private readonly ICommand openDetailsCommand;
    private readonly ICommand openGraphPreviewCommand;
    private readonly ICommand editConnectionCommand;
    private readonly ICommand addCustomDataSourceCommand;
    private readonly ICommand editCustomDataSourceCommand;
    private readonly ICommand detectCustomDataSourceTypeCommand;
    private readonly ICommand removeCustomDataSourceCommand;
    private readonly ICommand openPluginsCommand;
    private readonly ICommand openLogsCommand;
    private readonly ICommand openHelpCommand;
    private readonly ICommand openGetStartedCommand;
    private readonly ICommand openSupportChatCommand;
    private readonly ICommand openSelectedContextHelpCommand;
    private readonly ICommand openLabSetupAssistantCommand;
    private readonly ICommand openAiAdvisorCommand;
    private readonly ICommand openOutputTargetComposerCommand;
    private readonly ICommand newWorkspaceCommand;
    private readonly ICommand openWorkspaceCommand;
    private readonly ICommand saveWorkspaceCommand;
    private readonly ICommand saveWorkspaceAsCommand;
    private readonly ICommand exportWorkspaceXmlCommand;
    private readonly ICommand importWorkspaceXmlCommand;
    private readonly ICommand clearRecentWorkspacesCommand;
    private readonly ICommand saveWorkspaceAndExitCommand;
    private readonly ICommand removeSelectedDiscoveryScopeCommand;
    private readonly ICommand refreshLocalEndpointStatusesCommand;
    private readonly ICommand testConnectionCommand;
    private readonly ICommand loadTablesCommand;
    private readonly ICommand runSampleQueryCommand;
    private readonly ICommand generateDeployablesCommand;
    private readonly ICommand exportDataCatalogCsvCommand;
    private readonly ICommand exportDataCatalogExcelCommand;
    private readonly ICommand removeSelectedDataCatalogEntryCommand;
    private readonly ICommand clearDataCatalogCommand;
    private readonly ICommand exportOutputDataCsvCommand;
    private readonly ICommand exportOutputDataExcelCommand;
    private readonly ICommand moveOutputColumnUpCommand;
    private readonly ICommand moveOutputColumnDownCommand;
    private readonly ICommand showAllOutputColumnsCommand;
    private readonly ICommand hideAllOutputColumnsCommand;

    /// <summary>
    /// Reads the key through the LocalizationManager singleton's indexer, so the text follows
    /// whatever culture is current at the moment of the call.
    /// </summary>
    private static string Localize(string key)
    {
        return LocalizationManager.Instance[key];
    }

    /// <summary>
    /// Formats the localized template with string.Format, so the template's placeholder indices
    /// must fit the number of args passed, or a FormatException is thrown.
    /// </summary>
    private static string LocalizeFormat(string key, params object[] args)
    {
        return string.Format(LocalizationManager.Instance[key], args);
    }

    /// <summary>
    /// Expression-bodied, so each access localizes again and follows later language changes.
    /// </summary>
    private static string WorkspaceFilterJsonXml => Localize(LocalizationKeys.WorkspaceFilterJsonXml);

    private static string WorkspaceFilterXml => Localize(LocalizationKeys.WorkspaceFilterXml);

    private readonly DataSourceExplorer.Services.DeployableGenerator deployableGenerator = new();
    /// <summary>
    /// Starts true and is set to false only as the constructor's last step, after the
    /// collection-change handlers are attached, so it reads true for the whole of construction.
    /// </summary>
    private bool isApplyingOutputTargets = true;
    /// <summary>
    /// Its token is passed to the initial RefreshEndpointsAsync started in the constructor.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new();
    /// <summary>
    /// With an initial and maximum count of 1, at most one caller can hold this gate at a time.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);
    private readonly object syncRoot = new();
    private readonly HashSet<DataSourceNodeViewModel> expandedNodes = new();

    // Tree
    private readonly RangeObservableCollection<DataSourceNodeViewModel> rootNodeItems = new();

    // Preview
    private readonly RangeObservableCollection<TableInfo> tableItems = new();

    private readonly ObservableCollection<string> targetHistoryItems = new();
    private readonly ObservableCollection<CatalogSchemaEntry> catalogSchemaItems = new();
    private readonly ObservableCollection<DataCatalogEntry> dataCatalogItems = new();
    private readonly ObservableCollection<OutputTargetDefinition> outputTargetItems = new();
    private readonly ObservableCollection<OutputDataColumnConfig> outputColumnItems = new();

    /// <summary>
    /// The default of 280 lies inside the [220, 640] range that OutputColumnsPanelWidth enforces.
    /// </summary>
    private double outputPanelWidth = 280;
    private readonly Dictionary<TableKey, HashSet<string>> catalogSelections = new();
    private readonly Dictionary<TableKey, List<ColumnInfo>> columnInfoByTable = new();
    private readonly Dictionary<TableKey, string> labelByKey = new();
    private string outputFilter = string.Empty;
    /// <summary>
    /// Backing store for OutputMaxRowsPerObject, so that property starts at 1000.
    /// </summary>
    private int exportVersion = 1000;
    private readonly ObservableCollection<ColumnInfo> selectedColumnItems = new();
    private readonly ObservableCollection<RowFieldItem> rowFieldItems = new();
    private string previewMessageText = string.Empty;
    private string targetTextValue = string.Empty;
    private readonly ObservableCollection<TargetKindOption> targetKindItems = new();
    private readonly ObservableCollection<LocalEndpointRefreshIntervalOption> refreshIntervalItems = new();
    /// <summary>
    /// Starts at the same 5 seconds used as the fallback interval, so the field and the fallback
    /// agree before settings are loaded.
    /// </summary>
    private int refreshSeconds = 5;
    private string statusText = string.Empty;
    private string pluginsStatus = string.Empty;
    private readonly ObservableCollection<RecentWorkspaceItem> recentWorkspaceItems = new();

    /// <summary>
    /// Order matters here. Providers and connectors come first, then language and defaults, then
    /// commands, then settings and the root node, then background endpoint work, and finally the
    /// event handlers. The handlers are attached last so that the setup steps run without
    /// triggering them.
    /// </summary>
    public MainViewModel()
    {
        pluginCatalog = PluginLoader.LoadDefault();
        var providers = new List<IDataSourceDiscoveryProvider>
        {
            new LocalWindowsDiscoveryProvider(),
            new RemoteWindowsOdbcDiscoveryProvider(),
            new MySqlProbeDiscoveryProvider(),
            new PostgreSqlProbeDiscoveryProvider(),
            new OracleProbeDiscoveryProvider(),
            new FileSystemDiscoveryProvider()
        };
        // Plugin providers are appended after the built-ins, so the orchestrator receives the
        // built-in ones first.
        providers.AddRange(pluginCatalog.DiscoveryProviders);
        discoveryOrchestrator = new DiscoveryOrchestrator(providers);

        var engineSettings = DataSourceExplorer.Configuration.ContainerEngineSettingsStore.Load();
        // When engine settings are disabled this stays null, and the registry is given null as its
        // remote connector.
        IDataSourceConnector? remoteConnector = null;
        if (engineSettings.Enabled)
        {
            remoteConnector = new DataSourceExplorer.Services.RemoteDseConnector(engineSettings);
            // The base URL and route mode are logged only on the enabled path.
            DataSourceExplorer.Services.AppLog.Info("DataSourceExplorer", LocalizationKeys.ModelRemoteEngineEnabled, engineSettings.BaseUrl, engineSettings.RouteMode);
        }

        connectorRegistry = new DataSourceExplorer.Services.ConnectorRegistry(pluginCatalog.Connectors, remoteConnector);

        languageOptions = new ObservableCollection<LanguageOption>
        {
            new LanguageOption { Culture = SupportedLanguages.Culture1, Display = SupportedLanguages.Display1 },
            new LanguageOption { Culture = SupportedLanguages.Culture2, Display = SupportedLanguages.Display2 },
            new LanguageOption { Culture = SupportedLanguages.Culture3, Display = SupportedLanguages.Display3 },
            new LanguageOption { Culture = SupportedLanguages.Culture4, Display = SupportedLanguages.Display4 },
            new LanguageOption { Culture = SupportedLanguages.Culture5, Display = SupportedLanguages.Display5 },
            new LanguageOption { Culture = SupportedLanguages.Culture6, Display = SupportedLanguages.Display6 }
        };
        // Maps the current UI culture name to a supported language culture before the options are
        // searched.
        var uiCulture = AppUpdates.UiLanguage.MatchCultureLanguage(LocalizationManager.Instance.Culture.Name);
        // Matches on Culture ignoring case and falls back to the first option when nothing
        // matches.
        selectedLanguage = Languages.FirstOrDefault(x => string.Equals(x.Culture, uiCulture, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];

        // The TargetText setter calls SaveSettings when the value changes, and the field starts
        // empty. This assignment can therefore save before LoadSettings runs further down.
        TargetText = Environment.MachineName;
        PopulateTargetKinds();
        // The argument is the interval to preselect; 5 is the same default used by the
        // refresh-interval setters.
        PopulateRefreshIntervals(5);
        RefreshOutputColumnDisplayNames();

        // Each command gets its execute delegate, an optional CanExecute predicate (null where the
        // command has no guard) and the method's name.
        discoverCommand = new AsyncRelayCommand(DiscoverAsync, null, nameof(DiscoverAsync));
        openDetailsCommand = new RelayCommand(ShowDetails, CanShowDetails, nameof(ShowDetails));
        openGraphPreviewCommand = new RelayCommand(ShowGraphPreview, CanShowGraphPreview, nameof(ShowGraphPreview));
        editConnectionCommand = new RelayCommand(EditConnection, CanEditConnection, nameof(EditConnection));
        addCustomDataSourceCommand = new RelayCommand(AddCustomDataSource, null, nameof(AddCustomDataSource));
        editCustomDataSourceCommand = new RelayCommand(EditCustomDataSource, CanEditCustomDataSource, nameof(EditCustomDataSource));
        detectCustomDataSourceTypeCommand = new AsyncRelayCommand(DetectCustomDataSourceTypeAsync, CanDetectCustomSourceType, nameof(DetectCustomDataSourceTypeAsync));
        removeCustomDataSourceCommand = new RelayCommand(RemoveCustomDataSource, CanRemoveCustomDataSource, nameof(RemoveCustomDataSource));
        openPluginsCommand = new RelayCommand(ManagePlugins, null, nameof(ManagePlugins));
        openLogsCommand = new RelayCommand(ShowLog, null, nameof(ShowLog));
        openHelpCommand = new RelayCommand(ShowHelp, null, nameof(ShowHelp));
        openGetStartedCommand = new RelayCommand(ShowGetStarted, null, nameof(ShowGetStarted));
        openSupportChatCommand = new RelayCommand(ShowSupportChat, null, nameof(ShowSupportChat));
        openSelectedContextHelpCommand = new RelayCommand(ShowContextHelp, CanShowContextHelp, nameof(ShowContextHelp));
        openLabSetupAssistantCommand = new RelayCommand(OpenLabSetupAssistant, null, nameof(OpenLabSetupAssistant));
        openAiAdvisorCommand = new RelayCommand(OpenAiAdvisor, null, nameof(OpenAiAdvisor));
        openOutputTargetComposerCommand = new RelayCommand(ConfigureOutputTargets, null, nameof(ConfigureOutputTargets));
        newWorkspaceCommand = new RelayCommand(NewWorkspace, null, nameof(NewWorkspace));
        openWorkspaceCommand = new RelayCommand(OpenWorkspace, null, nameof(OpenWorkspace));
        saveWorkspaceCommand = new RelayCommand(SaveWorkspace, null, nameof(SaveWorkspace));
        saveWorkspaceAndExitCommand = new RelayCommand(SaveWorkspaceAndExit, null, nameof(SaveWorkspaceAndExit));
        saveWorkspaceAsCommand = new RelayCommand(SaveWorkspaceAs, null, nameof(SaveWorkspaceAs));
        exportWorkspaceXmlCommand = new RelayCommand(ExportWorkspaceXml, null, nameof(ExportWorkspaceXml));
        importWorkspaceXmlCommand = new RelayCommand(ImportWorkspaceXml, null, nameof(ImportWorkspaceXml));
        clearRecentWorkspacesCommand = new RelayCommand(ClearRecentWorkspaces, null, nameof(ClearRecentWorkspaces));
        removeSelectedDiscoveryScopeCommand = new RelayCommand(ConfirmRemoveSelectedScope, CanRemoveSelectedScope, nameof(ConfirmRemoveSelectedScope));
        refreshLocalEndpointStatusesCommand = new AsyncRelayCommand(RefreshLocalEndpointStatusesAsync, null, nameof(RefreshLocalEndpointStatusesAsync));
        testConnectionCommand = new AsyncRelayCommand(TestConnectionAsync, CanTestConnection, nameof(TestConnectionAsync));
        loadTablesCommand = new AsyncRelayCommand(LoadTablesAsync, CanLoadTables, nameof(LoadTablesAsync));
        // SelectedTable is dereferenced with the null-forgiving operator. The HasSelectedTable
        // predicate is what keeps a null table from being passed when the command honours
        // CanExecute.
        runSampleQueryCommand = new AsyncRelayCommand(() => LoadTableDataAsync(SelectedTable!), () => HasSelectedTable, nameof(LoadTableDataAsync));
        // Enabled when there is at least one data catalog entry or at least one output target.
        generateDeployablesCommand = new AsyncRelayCommand(OpenGenerateDeployablesDialogAsync, () => HasDataCatalogEntries || HasOutputTargets, nameof(OpenGenerateDeployablesDialogAsync));
        exportDataCatalogCsvCommand = new RelayCommand(ExportDataCatalogCsv, CanExportDataCatalogCsv, nameof(ExportDataCatalogCsv));
        exportDataCatalogExcelCommand = new RelayCommand(ExportDataCatalogExcel, CanExportDataCatalogExcel, nameof(ExportDataCatalogExcel));
        removeSelectedDataCatalogEntryCommand = new RelayCommand(RemoveSelectedCatalogEntry, CanRemoveSelectedCatalogEntry, nameof(RemoveSelectedCatalogEntry));
        clearDataCatalogCommand = new RelayCommand(ClearCatalogState, CanClearCatalogState, nameof(ClearCatalogState));
        exportOutputDataCsvCommand = new AsyncRelayCommand(ExportOutputDataCsvAsync, CanExportOutputData, nameof(ExportOutputDataCsvAsync));
        exportOutputDataExcelCommand = new AsyncRelayCommand(ExportOutputDataExcelAsync, CanExportOutputData, nameof(ExportOutputDataExcelAsync));
        // These predicates read properties, so their state is only re-evaluated when
        // RaiseOutputCommandsChanged or a similar refresh is triggered.
        moveOutputColumnUpCommand = new RelayCommand(ShiftSelectedColumnUp, () => CanMoveOutputColumnUp, nameof(ShiftSelectedColumnUp));
        moveOutputColumnDownCommand = new RelayCommand(ShiftSelectedColumnDown, () => CanMoveOutputColumnDown, nameof(ShiftSelectedColumnDown));
        showAllOutputColumnsCommand = new RelayCommand(ShowAllOutputColumns, CanShowAllOutputColumns, nameof(ShowAllOutputColumns));
        hideAllOutputColumnsCommand = new RelayCommand(HideAllOutputColumns, CanHideAllOutputColumns, nameof(HideAllOutputColumns));

        // Runs after every command exists, so anything it calls that refreshes command state has
        // non-null commands to work with.
        InitializeOutputDataColumns();
        IsDarkMode = false;
        PluginsStatus = BuildPluginsStatus();
        LoadSettings();
        EnsureRootNode();
        TargetHistory.CollectionChanged += OnTargetHistoryChanged;
        // Fire-and-forget: the refresh task is stored, but the constructor does not wait for it to
        // finish.
        initializationTask = RefreshEndpointsAsync(lifetimeCancellation.Token);
        // The result is discarded and a default token is passed, so this check cannot be cancelled
        // through lifetimeCancellation.
        _ = CheckEndpointsAsync(default);
        // The collection handlers are attached only after this call, so collection changes made
        // while loading selections raise none of them.
        LoadCatalogSelections();
        CatalogSchemaEntries.CollectionChanged += OnCatalogSchemaEntriesChanged;
        Tables.CollectionChanged += OnTablesChanged;
        DataCatalogEntries.CollectionChanged += OnDataCatalogEntriesChanged;
        OutputTargets.CollectionChanged += OnOutputTargetsChanged;
        // From here on the output target handlers run with the flag cleared.
        isApplyingOutputTargets = false;
    }

    public RangeObservableCollection<DataSourceNodeViewModel> RootNodes => rootNodeItems;

    public RangeObservableCollection<TableInfo> Tables => tableItems;

    public bool HasTables => Tables.Count > 0;
    /// <summary>
    /// Chooses the no-source texts when no node is selected, and the no-tables texts when a node is
    /// selected but the list is empty.
    /// </summary>
    public string TablesEmptyStateTitle => !HasSelection
        ? LocalizationManager.Instance[LocalizationKeys.TablesEmptyTitleNoSource]
        : LocalizationManager.Instance[LocalizationKeys.TablesEmptyTitleNoTables];
    public string TablesEmptyStateHint => !HasSelection
        ? LocalizationManager.Instance[LocalizationKeys.TablesEmptyHintNoSource]
        : LocalizationManager.Instance[LocalizationKeys.TablesEmptyHintNoTables];

    public ObservableCollection<string> TargetHistory => targetHistoryItems;
    public ObservableCollection<CatalogSchemaEntry> CatalogSchemaEntries => catalogSchemaItems;
    public bool HasCatalogSchemaEntries => CatalogSchemaEntries.Count > 0;
    public ObservableCollection<DataCatalogEntry> DataCatalogEntries => dataCatalogItems;
    public bool HasDataCatalogEntries => DataCatalogEntries.Count > 0;
    public ObservableCollection<OutputTargetDefinition> OutputTargets => outputTargetItems;
    public bool HasOutputTargets => OutputTargets.Count > 0;
    /// <summary>
    /// Compares by reference and calls Raise directly, so assigning a different DataView instance
    /// always notifies, even one over the same table.
    /// </summary>
    public DataView? OutputDataView
    {
        get => outputView;
        private set
        {
            if (!ReferenceEquals(outputView, value))
            {
                outputView = value;
                Raise(nameof(OutputDataView));
            }
        }
    }
    public DataCatalogEntry? SelectedDataCatalogEntry
    {
        get => selectedCatalogEntry;
        set
        {
            // Dependent state is raised and catalog commands refreshed only when the selection
            // actually changes.
            if (Set(ref selectedCatalogEntry, value))
            {
                Raise(nameof(HasSelectedDataCatalogEntry));
                RaiseDataCatalogCommandsChanged();
            }
        }
    }
    public bool HasSelectedDataCatalogEntry => SelectedDataCatalogEntry != null;
    public ObservableCollection<OutputDataColumnConfig> OutputDataColumns => outputColumnItems;

    /// <summary>
    /// Persisted right-hand panel width for the Outputs tab columns editor +
    /// preview. Pinned to [220 .. 640] so the user can't collapse the editor
    /// into uselessness or push the preview off-screen.
    /// </summary>
    public double OutputColumnsPanelWidth
    {
        get => outputPanelWidth;
        set
        {
            // Clamps before storing: 100 becomes 220, 900 becomes 640 and 300 is kept. Settings
            // are saved only when the clamped value differs from the current width.
            var clamped = Math.Max(220d, Math.Min(640d, value));
            if (Set(ref outputPanelWidth, clamped))
            {
                SaveSettings();
            }
        }
    }
    public OutputDataColumnConfig? SelectedOutputDataColumn
    {
        get => selectedOutputColumn;
        set
        {
            if (Set(ref selectedOutputColumn, value))
            {
                RaiseOutputCommandsChanged();
            }
        }
    }

    public int OutputMaxRowsPerObject
    {
        get => exportVersion;
        set
        {
            // Negative input is coerced to zero, so -5 is stored as 0. Zero itself is accepted as
            // is.
            var coerced = value < 0 ? 0 : value;
            if (Set(ref exportVersion, coerced))
            {
                // Any change to the row limit resets outputFilter to empty.
                outputFilter = string.Empty;
            }
        }
    }

    public ObservableCollection<ColumnInfo> SelectedTableColumns => selectedColumnItems;
    public ObservableCollection<RowFieldItem> SelectedRowFields => rowFieldItems;

    public TableInfo? SelectedTable
    {
        get => selectedTableInfo;
        set
        {
            if (Set(ref selectedTableInfo, value))
            {
                // The run-sample command's CanExecute depends on HasSelectedTable, so it is
                // refreshed together with that property.
                Raise(nameof(HasSelectedTable));
                ((AsyncRelayCommand)RunSampleQueryCommand).RaiseCanExecuteChanged();
                SelectedTableColumns.Clear();

                // Invalidate previous preview immediately
                // (prevents "stale preview" confusion)
                PreviewView = null;
                // The message uses the schema-qualified name, for example "Loading dbo.Orders...".
                // Clearing the selection leaves an empty message instead.
                PreviewMessage = value == null ? string.Empty : ("Loading " + GetTableDisplayName(value) + "...");
                // Clearing the row selection also clears SelectedRowFields through that setter;
                // the explicit Clear below repeats it.
                SelectedPreviewRow = null;
                SelectedRowFields.Clear();

                if (value != null)
                {
                    // Selecting a table starts loading its data without awaiting, so the setter
                    // returns before the preview is filled.
                    _ = LoadTableDataAsync(value);
                }
            }
        }
    }

    public bool HasSelectedTable => SelectedTable != null;

    public DataView? PreviewView
    {
        get => previewDataView;
        private set
        {
            if (Set(ref previewDataView, value))
            {
                Raise(nameof(HasPreview));
            }
        }
    }

    public bool HasPreview => PreviewView != null;

    public string PreviewMessage
    {
        get => previewMessageText;
        private set => Set(ref previewMessageText, value ?? string.Empty);
    }

    /// <summary>
    /// Schema "dbo" with name "Orders" gives "dbo.Orders". A null, empty or whitespace-only schema
    /// gives just "Orders".
    /// </summary>
    private static string GetTableDisplayName(TableInfo t)
    {
        if (!string.IsNullOrWhiteSpace(t.Schema))
            return t.Schema + "." + t.Name;
        return t.Name;
    }

    // Row Data view state (master/detail)
    public DataRowView? SelectedPreviewRow
    {
        get => selectedPreviewRowView;
        set
        {
            // Fields are rebuilt only when the selected row changes; reselecting the same row
            // keeps the current list.
            if (Set(ref selectedPreviewRowView, value))
            {
                Raise(nameof(HasSelectedRow));
                SelectedRowFields.Clear();

                if (value != null)
                {
                    try
                    {
                        // Adds one RowFieldItem per column, in the table's column order.
                        for (int i = 0; i < value.Row.Table.Columns.Count; i++)
                        {
                            var col = value.Row.Table.Columns[i];
                            object? raw = value.Row[i];

                            string txt;
                            // Null and DBNull both show as empty text. Strings are used unchanged,
                            // and other values go through Convert.ToString, so 42 becomes "42".
                            if (raw == null || raw == DBNull.Value)
                                txt = string.Empty;
                            else
                                txt = raw as string ?? Convert.ToString(raw) ?? string.Empty;

                            SelectedRowFields.Add(new RowFieldItem
                            {
                                Field = col.ColumnName,
                                Value = txt
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        DataSourceExplorer.Services.AppLog.Error("DataSourceExplorer", ex, LocalizationKeys.ModelRowFieldBuildFailed);
                    }
                }
            }
        }
    }

    public bool HasSelectedRow => SelectedPreviewRow != null;

    // Currently selected node
    public DataSourceNodeViewModel? SelectedNode
    {
        get => selectedNodeModel;
        set
        {
            // The previous data source is read before Set, because Set replaces selectedNodeModel
            // with the new node.
            var previous = GetContainingDataSource(selectedNodeModel);
            if (Set(ref selectedNodeModel, value))
            {
                var selectedDataSource = GetContainingDataSource(value);
                Raise(nameof(HasSelection));
                Raise(nameof(IsSelectedGraph));
                Raise(nameof(SelectedEffectiveDataSource));
                Raise(nameof(IsSelectedCustomDataSource));
                Raise(nameof(CanDetectSelectedCustomDataSource));
                Raise(nameof(HasEffectiveConnection));
                Raise(nameof(CanRemoveSelectedDiscoveryScope));
                Raise(nameof(DatasourcePreview));
                Raise(nameof(LastConnectionSuccessText));
                Raise(nameof(SelectedContextHelpButtonText));
                Raise(nameof(LocalEndpointRefreshScopeStatusText));

                // The table list is reset only when the containing data source's Model changes.
                // Moving between nodes under the same source, for example from the source node to
                // one of its tables, keeps the loaded tables.
                if (!ReferenceEquals(previous?.Model, selectedDataSource?.Model))
                {
                    Tables.ResetWith(Array.Empty<TableInfo>());
                    SelectedTable = null; // hard-clears columns + preview
                }

                // This runs after the reset above, so selecting a table node is not undone by the
                // clearing of SelectedTable.
                if (value?.IsTable == true)
                {
                    SelectTableFromNode(value);
                }

                ((RelayCommand)OpenDetailsCommand).RaiseCanExecuteChanged();
                ((RelayCommand)OpenGraphPreviewCommand).RaiseCanExecuteChanged();
                ((RelayCommand)EditConnectionCommand).RaiseCanExecuteChanged();
                ((RelayCommand)EditCustomDataSourceCommand).RaiseCanExecuteChanged();
                ((RelayCommand)RemoveCustomDataSourceCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)DetectCustomDataSourceTypeCommand).RaiseCanExecuteChanged();
                ((RelayCommand)OpenSelectedContextHelpCommand).RaiseCanExecuteChanged();
                ((RelayCommand)RemoveSelectedDiscoveryScopeCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)TestConnectionCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)LoadTablesCommand).RaiseCanExecuteChanged();
                ((AsyncRelayCommand)RunSampleQueryCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasSelection => SelectedNode != null;
    public bool IsSelectedGraph => SelectedNode?.IsGraph ?? false;
    public DataSourceNodeViewModel? SelectedEffectiveDataSource => GetContainingDataSource(SelectedNode);
    public bool IsSelectedCustomDataSource => SelectedEffectiveDataSource?.IsCustomDataSource ?? false;
    /// <summary>
    /// Requires both a custom data source and an existing connection on the containing source.
    /// </summary>
    public bool CanDetectSelectedCustomDataSource => IsSelectedCustomDataSource && (SelectedEffectiveDataSource?.HasConnection ?? false);
    public bool HasEffectiveConnection => SelectedEffectiveDataSource?.HasConnection ?? false;
    /// <summary>
    /// True whenever FindDataSourceRoot resolves a root for the selected node, and false for no
    /// selection or no root.
    /// </summary>
    public bool CanRemoveSelectedDiscoveryScope => FindDataSourceRoot(SelectedNode) != null;

    public string TargetText
    {
        get => targetTextValue;
        set
        {
            // Each changed target value is persisted immediately.
            if (Set(ref targetTextValue, value))
                SaveSettings();
        }
    }

    public ObservableCollection<TargetKindOption> TargetKinds => targetKindItems;

    public ObservableCollection<LocalEndpointRefreshIntervalOption> LocalEndpointRefreshIntervals => refreshIntervalItems;

    public int SelectedLocalEndpointRefreshSeconds
    {
        get => refreshSeconds;
        set
        {
            // Negative values are clamped to 0 before they are stored.
            var supported = Math.Max(0, value);
            if (Set(ref refreshSeconds, supported))
            {
                // Looks for an option with exactly these seconds, then the 5-second option, then
                // the first option, and otherwise null. For example, -3 is stored as 0; if no
                // option has 0 seconds, the 5-second option is selected while refreshSeconds stays
                // 0.
                var matched = LocalEndpointRefreshIntervals.FirstOrDefault(x => x.Seconds == supported)
                    ?? LocalEndpointRefreshIntervals.FirstOrDefault(x => x.Seconds == 5)
                    ?? LocalEndpointRefreshIntervals.FirstOrDefault();
                if (!ReferenceEquals(selectedRefreshIntervalOption, matched))
                {
                    // The backing field is written directly rather than through the option setter,
                    // so that setter's own save and seconds update do not run again.
                    selectedRefreshIntervalOption = matched;
                    Raise(nameof(SelectedLocalEndpointRefreshInterval));
                    Raise(nameof(LocalEndpointRefreshIntervalCanUpdate));
                }

                // An interval change starts a new endpoint check, discarded and not cancellable,
                // then saves settings.
                _ = CheckEndpointsAsync(default);
                SaveSettings();
            }
        }
    }

    public TargetKindOption? SelectedTargetKind
    {
        get => selectedTargetKindOption;
        set
        {
            // Each changed target kind is persisted immediately.
            if (Set(ref selectedTargetKindOption, value))
                SaveSettings();
        }
    }

    public LocalEndpointRefreshIntervalOption? SelectedLocalEndpointRefreshInterval
    {
        get => selectedRefreshIntervalOption;
        set
        {
            if (Set(ref selectedRefreshIntervalOption, value))
            {
                // A null option maps to 5 seconds.
                var seconds = value?.Seconds ?? 5;
                if (refreshSeconds != seconds)
                {
                    // The field is written directly instead of through
                    // SelectedLocalEndpointRefreshSeconds. That property's option lookup, endpoint
                    // check and separate save therefore do not run from here, and only the single
                    // SaveSettings below does.
                    refreshSeconds = seconds;
                    Raise(nameof(SelectedLocalEndpointRefreshSeconds));
                }

                Raise(nameof(LocalEndpointRefreshIntervalCanUpdate));
                SaveSettings();
            }
        }
    }
}
