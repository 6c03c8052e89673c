/*
 * Holds the main window's command guards and the jobs they unlock. A connection test sets a
 * source's reachability and the status bar. Tree expansion loads a source's schema groups or a
 * table's columns on first open, guarded by a begin/end loading pair. Output loading queries every
 * catalog selection through its connector into one long table, one row per field and source row,
 * and caches the result under a selection signature that exports reuse. A background loop
 * re-checks endpoints at the chosen interval, gathering its work on the UI dispatcher. The helpers
 * after that build tree nodes, classify object kinds and match identifiers and patterns for
 * discovery and the preview queries.
 */
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;
using Microsoft.Win32;
using ResourceStrings = global::Localization.ResourceStrings;

namespace DataSourceExplorer;

/// <summary>
/// The main window's commands' guards and openers, and the jobs behind them that no other part holds: connection
/// test, tree expansion, output data, endpoint refresh, and the helpers discovery, the schema tree and the preview
/// queries call.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Each guard reads one piece of view-model state; the command system calls them to enable or
    /// disable buttons.
    /// </summary>
    private bool CanShowDetails() => HasSelection;
    private bool CanShowGraphPreview() => SelectedNode?.IsGraph == true;
    private bool CanEditConnection() => SelectedEffectiveDataSource is not null;
    private bool CanEditCustomDataSource() => IsSelectedCustomDataSource;
    private bool CanRemoveCustomDataSource() => IsSelectedCustomDataSource;
    private bool CanDetectCustomSourceType() => CanDetectSelectedCustomDataSource;
    /// <summary>
    /// Context help is always enabled; with no node selected it falls back to the general help
    /// text.
    /// </summary>
    private bool CanShowContextHelp() => true;
    private bool CanRemoveSelectedScope() => CanRemoveSelectedDiscoveryScope;
    private bool CanTestConnection() => HasEffectiveConnection;
    private bool CanLoadTables() => HasEffectiveConnection;
    private bool CanExportDataCatalogCsv() => HasDataCatalogEntries;
    private bool CanExportDataCatalogExcel() => HasDataCatalogEntries;
    private bool CanRemoveSelectedCatalogEntry() => HasSelectedDataCatalogEntry;
    /// <summary>
    /// Clearing stays enabled while catalog selections exist even if no catalog entries are left.
    /// </summary>
    private bool CanClearCatalogState() => HasDataCatalogEntries || catalogSelections.Count > 0;
    /// <summary>
    /// Show-all is enabled while any column is hidden, and hide-all while any is visible. With no
    /// output columns at all, both are disabled, because Any on an empty list is false.
    /// </summary>
    private bool CanShowAllOutputColumns() => OutputDataColumns.Any(column => !column.IsVisible);
    private bool CanHideAllOutputColumns() => OutputDataColumns.Any(column => column.IsVisible);
    private bool CanExportOutputData() => catalogSelections.Count > 0;

    /// <summary>
    /// With no node selected the label is the plain help text; otherwise the selected node's
    /// display name is inserted into the format entry.
    /// </summary>
    public string SelectedContextHelpButtonText => SelectedNode is null ? Localize("ContextHelpButton") : LocalizeFormat("ContextHelpButtonForFormat", SelectedNode.DisplayName);
    public string SelectedContextHelpButtonToolTip => Localize("ContextHelpButtonToolTip");
    public string OpenLabSetupAssistantButtonToolTip => Localize("LabSetupAssistantToolTip");
    /// <summary>
    /// A source named Sales with type X shows "Sales (X)"; with no source selected it shows an
    /// empty string.
    /// </summary>
    public string DatasourcePreview => SelectedEffectiveDataSource is { } source ? $"{source.DisplayName} ({source.Type})" : string.Empty;
    public string LastConnectionSuccessText => SelectedEffectiveDataSource?.LocalEndpointStatusDetail ?? string.Empty;
    /// <summary>
    /// Comparing with false means a null interval also gives false, so only a non-manual interval
    /// that is actually selected allows updates.
    /// </summary>
    public bool LocalEndpointRefreshIntervalCanUpdate => SelectedLocalEndpointRefreshInterval?.IsManual == false;
    /// <summary>
    /// Build needs a completed check (lastCheckedAt set) and at least one catalog entry or output
    /// target; CanInstallTempPackage follows the same rule.
    /// </summary>
    public bool IsBuildActionAvailable => lastCheckedAt.HasValue && (HasDataCatalogEntries || HasOutputTargets);
    public bool CanInstallTempPackage => IsBuildActionAvailable;

    /// <summary>The status of the tree's data source with this type and name, for the composer's source column.</summary>
    public string ResolveDataSourceStatus(string dataSourceType, string displayName)
        => FindDataSourceNode(ParseDataSourceType(dataSourceType), displayName)?.LocalEndpointStatus ?? string.Empty;

    /// <summary>
    /// Opens without blocking. Owner is null when no application or main window exists.
    /// </summary>
    private void OpenLabSetupAssistant() => new LabSetupAssistantWindow { Owner = Application.Current?.MainWindow }.Show();

    /// <summary>The advisor's drafts become output targets; its best route waits for the next deployables dialog.</summary>
    private void OpenAiAdvisor()
    {
        // Any InvalidOperationException from building the advisor or showing its window becomes an
        // information box titled with the AiAdvisorLicenseRequired text; other exceptions are not
        // caught here.
        try
        {
            // The first callback adds every draft to OutputTargets. The second keeps the route's
            // target, reason and score in selectedTargetName, lastSearchText and
            // lastDurationSeconds, and opens nothing.
            var advisor = new AiAdvisorViewModel(RootNodes, connectorRegistry, drafts =>
            {
                foreach (var draft in drafts)
                    OutputTargets.Add(draft);
                // The targets are saved once, after all drafts from one callback have been added.
                SaveOutputTargets();
            }, (targetSystem, reason, score) =>
            {
                selectedTargetName = targetSystem;
                lastSearchText = reason;
                lastDurationSeconds = score;
            });
            new AiAdvisorWindow { Owner = Application.Current?.MainWindow, DataContext = advisor }.Show();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, Localize(LocalizationKeys.AiAdvisorLicenseRequired), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task TestConnectionAsync()
    {
        var source = SelectedEffectiveDataSource;
        // With no source, or a blank connection string, the method returns without touching the
        // status text.
        if (source is null || string.IsNullOrWhiteSpace(source.ConnectionString))
            return;
        var connector = connectorRegistry.Resolve(source.Type, source.ConnectionString);
        // When no connector matches the type and connection string, only the status text changes;
        // the source's reachability is left as it was.
        if (connector is null)
        {
            StatusText = LocalizationManager.Instance[ResourceStrings.ConnectorNotAvailable()];
            return;
        }

        try
        {
            var connected = await connector.TestConnectionAsync(source.ConnectionString);
            // A false result is recorded as unreachable with no message. This must run before the
            // next line, which reads the detail that SetReachabilityStatus has just written.
            SetReachabilityStatus(source, connected, string.Empty);
            StatusText = source.DisplayName + ": " + source.LocalEndpointStatusDetail;
        }
        catch (Exception ex)
        {
            // Any exception counts as unreachable, and its message goes into the source's detail
            // and the status bar.
            SetReachabilityStatus(source, false, ex.Message);
            StatusText = source.DisplayName + ": " + ex.Message;
        }
    }

    /// <summary>Loads a data source's schema tree or a table's columns the first time the node is expanded.</summary>
    public async Task ExpandNodeAsync(DataSourceNodeViewModel node)
    {
        // TryBeginLoading is called only for nodes that still need loading. Once it succeeds, the
        // finally block always calls EndLoading, even when the load throws.
        if (!NeedsLoading(node) || !TryBeginLoading(node))
            return;
        try
        {
            if (node.IsDataSource)
            {
                await LoadChildrenAsync(node);
                // The loaded flag is written only after LoadChildrenAsync returns, so a failed
                // load leaves it unset.
                node.Model.Properties[ResourceStrings.ChildrenLoadedKey()] = bool.TrueString;
            }
            else if (node.IsTable)
            {
                // Table nodes load their columns here and set no flag in this method.
                await LoadColumnsAsync(node);
            }
        }
        catch (Exception ex)
        {
            // Load failures are logged and shown in the status bar, and are not rethrown to the
            // caller of the expansion.
            AppLog.Error(nameof(MainViewModel), ex, "Expanding {0} failed", node.DisplayName);
            StatusText = ex.Message;
        }
        finally
        {
            EndLoading(node);
        }
    }

    /// <summary>
    /// The selected fields' values, one row per field and source row, at most OutputMaxRowsPerObject rows per table;
    /// loaded again only when the selection or the cap changed, or when forced.
    /// </summary>
    private async Task LoadOutputDataAsync(bool force)
    {
        // The existing view is reused when it exists, the signature matches the one stored in
        // outputFilter, and force is false.
        var signature = BuildDataSignature();
        if (!force && OutputDataView is not null && signature == outputFilter)
            return;

        var output = new DataTable("Output");
        // Row is an int column so rows sort by number; every other column, including Value, is a
        // string.
        foreach (var key in new[] { "ColumnName", "Type", "SourceName", "Table", "Row", "Value" })
            output.Columns.Add(key, key == "Row" ? typeof(int) : typeof(string));

        var connectionMap = BuildConnectionMap();
        // Iterates a copy taken by ToList, so changes to catalogSelections during the awaits below
        // cannot break the enumeration.
        foreach (var (key, fields) in catalogSelections.ToList())
        {
            var selection = new CatalogSelectionItem { DataSourceType = key.DataSourceType.ToString(), DataSourceName = key.DataSourceName, TableKind = key.TableKind, Schema = key.Schema, Name = key.Name };
            // A connection string stored in labelByKey is used first; the connection map is the
            // fallback.
            var connectionString = labelByKey.TryGetValue(key, out var known) ? known : ResolveConnectionString(selection, connectionMap);
            var connector = string.IsNullOrWhiteSpace(connectionString) ? null : connectorRegistry.Resolve(key.DataSourceType, connectionString);
            // A table with no connection string or no matching connector is skipped without any
            // message.
            if (connector is null)
                continue;

            var table = new TableInfo { Name = key.Name, Schema = key.Schema, Kind = key.TableKind };
            // Cached columns are used when present; otherwise they are listed from the source.
            // This call sits outside the try, so if it throws, the whole load stops before
            // outputFilter and the view are updated.
            var columns = columnInfoByTable.TryGetValue(key, out var cached) ? cached : (await connector.ListColumnsAsync(connectionString!, table)).ToList();
            // Selected field names that are not among the table's columns are dropped here.
            var selected = columns.Where(column => fields.Contains(column.Name)).ToList();
            try
            {
                var query = BuildQualifiedName(connector, connectionString!, key.DataSourceType, table, selected.Select(column => column.Name).ToList(), OutputMaxRowsPerObject);
                // The query runs through Task.Run, so the connector's work starts off the calling
                // thread.
                var data = await Task.Run(() => connector.QueryAsync(connectionString!, query));
                // The cap is applied again to the returned rows. With a cap of 100 and 250 rows
                // returned, 100 are used; with a cap of 0 or less, all 250 are used.
                var rowCount = OutputMaxRowsPerObject > 0 ? Math.Min(OutputMaxRowsPerObject, data.Rows.Count) : data.Rows.Count;
                for (var row = 0; row < rowCount; row++)
                {
                    // Selected columns that are missing from the query result are skipped rather
                    // than read.
                    foreach (var column in selected.Where(column => data.Columns.Contains(column.Name)))
                    {
                        var value = data.Rows[row][column.Name];
                        // Row numbers start at 1. With 2 fields and 3 source rows this adds 6
                        // rows, and DBNull values become empty strings.
                        output.Rows.Add(column.Name, column.DataType, key.DataSourceName, GetTableDisplayName(table), row + 1, value is DBNull ? string.Empty : Convert.ToString(value));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops only this table. Rows it already added stay, and the remaining
                // tables are still loaded.
                AppLog.Error(nameof(MainViewModel), ex, "Output data of {0} failed", GetTableDisplayName(table));
                StatusText = ex.Message;
            }
        }

        // The signature is stored only after all tables are done, so a later call without force
        // can reuse this view.
        outputFilter = signature;
        OutputDataView = output.DefaultView;
        RaiseOutputCommandsChanged();
    }

    /// <summary>
    /// The CSV and Excel exports share one flow and differ only in the filter, the default file
    /// name and the writer.
    /// </summary>
    private Task ExportOutputDataCsvAsync() => ExportOutputDataAsync(LocalizationManager.Instance["Common.FilterCsv"], "output_data.csv", path => TabularExport.WriteCsv(BuildOutputDataTable(), path));

    private Task ExportOutputDataExcelAsync() => ExportOutputDataAsync(LocalizationManager.Instance["Common.FilterExcel"], "output_data.xlsx", path => TabularExport.WriteXlsx(BuildOutputDataTable(), path, "OutputData"));

    private async Task ExportOutputDataAsync(string filter, string fileName, Action<string> write)
    {
        // The output data is refreshed, without forcing, before the dialog opens, so the export
        // matches the current selection.
        await LoadOutputDataAsync(false);
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName, AddExtension = true };
        // If the dialog is cancelled, nothing is written and the status is left unchanged.
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // Write errors are logged and shown in an error box; they are not rethrown.
            write(dialog.FileName);
            StatusText = LocalizationManager.Instance["Common.Exported"];
        }
        catch (Exception ex)
        {
            AppLog.Error(nameof(MainViewModel), ex);
            MessageBox.Show(ex.Message, LocalizationManager.Instance["Common.ExportErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The host's name resolution and ping, as discovery's first messages; none for folders and variables.</summary>
    private static async Task<IReadOnlyList<DiscoveryMessage>> DiscoverEndpointsAsync(DiscoveryRequest request)
    {
        // A blank target, or a folder or environment-variable scan, yields no host messages.
        if (string.IsNullOrWhiteSpace(request.Target) || request.Kind is TargetKind.FolderScan or TargetKind.EnvironmentVariables)
            return Array.Empty<DiscoveryMessage>();
        var result = await CheckHostAsync(request.Target);
        // Returns two messages in this order: the host's match reason, then the ping summary.
        return new[] { new DiscoveryMessage("Host", result.MatchReason), BuildPingSummary(result) };
    }

    /// <summary>
    /// Two candidates count as the same when their kind matches and their names and connection
    /// strings match ignoring case. A null connection string is treated as empty, so null and ""
    /// match.
    /// </summary>
    private static bool IsSamePlaceholderCandidate(DataSourceNode existing, DataSourceNode candidate)
        => existing.Kind == candidate.Kind
           && string.Equals(existing.DisplayName, candidate.DisplayName, StringComparison.OrdinalIgnoreCase)
           && string.Equals(existing.ConnectionString ?? string.Empty, candidate.ConnectionString ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    private void RefreshConnectionConfigTypeValues()
    {
        // These three properties all depend on the effective source, so they are raised together.
        Raise(nameof(SelectedEffectiveDataSource));
        Raise(nameof(HasEffectiveConnection));
        Raise(nameof(DatasourcePreview));
    }

    private void RefreshPluginsTabOnly() => Raise(nameof(PluginsStatus));

    /// <summary>
    /// Only root nodes with no parent that carry the discovery scope key count as scope roots.
    /// </summary>
    private bool IsDiscoveryScopeRoot(DataSourceNodeViewModel node) => node.Parent is null && node.Model.Properties.ContainsKey(ResourceStrings.DiscoveryScopeKey());

    /// <summary>Every data source's connection string under its name and under its type and name.</summary>
    private static void CollectConnectionEntries(DataSourceNodeViewModel node, Dictionary<string, string> map)
    {
        // TryAdd keeps the first value. When two sources share a name, the bare name maps to the
        // first one found, and the type-qualified key keeps sources of different types apart.
        foreach (var source in EnumerateDescendantNodes(node).Where(source => source.HasConnection))
        {
            map.TryAdd(source.DisplayName, source.ConnectionString!);
            map.TryAdd(source.Type + KnownConstants.KeySeparator + source.DisplayName, source.ConnectionString!);
        }
    }

    /// <summary>The destination's connection string: the one given, else one built from its host, port, database and user.</summary>
    private static string BuildConnectionFingerprint(string targetSystem, string? connectionString, string? host, string? port, string? database, string? userName, string? password)
        => GatewayTargetPreparationService.BuildConnectionString(new GatewayConnectionRequest
        {
            SourceType = AppUpdates.DataSourceRegistry.GetDataSourceType(targetSystem), ConnectionString = connectionString, Host = host,
            PortText = port, DatabaseOrService = database, UserName = userName, Password = password
        });

    private static void ApplyProgressState(PublishProgressViewModel progress, string message) => progress.AppendLine(message);

    /// <summary>
    /// The interval is never shorter than defaultRefreshSeconds, whatever the selected value is.
    /// </summary>
    private TimeSpan refreshInterval => TimeSpan.FromSeconds(Math.Max(defaultRefreshSeconds, SelectedLocalEndpointRefreshSeconds));

    /// <summary>Checks the endpoints every SelectedLocalEndpointRefreshSeconds while that is above zero, until cancelled.</summary>
    private async Task RefreshEndpointsAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The wait is at least one second, so with a setting of 0 the loop still wakes
                // every second but skips the check. The setting is read again on each pass, so a
                // change applies to the next wait.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, SelectedLocalEndpointRefreshSeconds)), cancellationToken);
                if (SelectedLocalEndpointRefreshSeconds > 0)
                    await CheckEndpointsAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task<IReadOnlyList<ConnectionProbeRequest>> CollectPendingChecksAsync(CancellationToken cancellationToken)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Endpoint checks are collected on the UI thread: directly when there is no dispatcher or
        // the caller is already on it, otherwise queued at Background priority with the token.
        return dispatcher is null || dispatcher.CheckAccess()
            ? CollectEndpointChecks()
            : await dispatcher.InvokeAsync(CollectEndpointChecks, System.Windows.Threading.DispatcherPriority.Background, cancellationToken);
    }

    /// <summary>
    /// WaitAsync only stops waiting when the token is cancelled; the TCP check itself keeps running
    /// until it finishes.
    /// </summary>
    private static Task<bool> TestTcpConnectionAsync(string host, int port, int timeoutMilliseconds, CancellationToken cancellationToken)
        => LocalWindowsDiscoveryProvider.IsTcpListeningAsync(host, port, timeoutMilliseconds).WaitAsync(cancellationToken);

    /// <summary>This machine's listeners on the port tell a closed port from a loopback-only one; another host cannot be inspected.</summary>
    private static Task<EndpointInspection> ProbeHostReachabilityAsync(string host, int port, CancellationToken cancellationToken)
        => Task.FromResult(IsLocalMachineHost(host) ? GetLocalListenerStatus(port) : new EndpointInspection(false, false, false));

    /// <summary>
    /// The kind checks are case-insensitive substring matches, and a null kind is treated as empty.
    /// </summary>
    private static bool IsViewKind(TableInfo table) => (table.Kind ?? string.Empty).Contains("VIEW", StringComparison.OrdinalIgnoreCase);

    private static bool IsTableLike(TableInfo table) => (table.Kind ?? string.Empty).Contains("TABLE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "BASE TABLE" counts as table-like and "MATERIALIZED VIEW" as a view.
    /// "PROCEDURE" and a null kind match neither, so they count as supported.
    /// </summary>
    private static bool IsSupportedKind(TableInfo table) => !IsTableLike(table) && !IsViewKind(table);

    /// <summary>A table or view node with the keys the structure lookups read and a "view structure" child to expand.</summary>
    private static DataSourceNode CreateTableOrViewNode(DataSourceType type, TableInfo table, string description)
    {
        var node = new DataSourceNode { DisplayName = table.Name, Type = type, Kind = ResourceStrings.TableViewKind, Subtitle = table.Kind ?? string.Empty, Description = description };
        node.Properties[ResourceStrings.Schema] = table.Schema ?? ResourceStrings.EmptyDotNet;
        node.Properties[ResourceStrings.TableName] = table.Name;
        node.Properties[ResourceStrings.Kind] = table.Kind ?? ResourceStrings.Unknown;
        // This placeholder child is what lets the tree offer to expand the node. It has Unknown
        // type and the query kind, so it is not treated as a real object.
        node.Children.Add(new DataSourceNode { DisplayName = LocalizationManager.Instance[ResourceStrings.ClickToViewStructure], Type = DataSourceType.Unknown, Kind = ResourceStrings.QueryKind, Subtitle = ResourceStrings.EmptyDotNet, Description = ResourceStrings.EmptyDotNet });
        return node;
    }

    /// <summary>A group of objects in the connector's order; the ByName and ByKind forms sort them first.</summary>
    private static void AddTableGroup(DataSourceNode root, string groupName, string description, IEnumerable<TableInfo> tables, DataSourceType type)
    {
        // The group's display name is looked up through groupName as a localization key.
        var group = new DataSourceNode { DisplayName = LocalizationManager.Instance[groupName], Type = type, Kind = ResourceStrings.SchemaNodeKind, Description = description };
        foreach (var table in tables)
            group.Children.Add(CreateTableOrViewNode(type, table, string.IsNullOrWhiteSpace(table.Schema) ? table.Name : $"{table.Schema}.{table.Name}"));
        // The subtitle shows how many objects are in the group.
        group.Subtitle = $"{group.Children.Count}";
        root.Children.Add(group);
    }

    /// <summary>
    /// Sorting is by name, ordinal and ignoring case.
    /// </summary>
    private static void AddTableGroupByName(DataSourceNode root, string groupName, string description, IEnumerable<TableInfo> tables, DataSourceType type)
        => AddTableGroup(root, groupName, description, tables.OrderBy(table => table.Name, StringComparer.OrdinalIgnoreCase), type);

    /// <summary>
    /// Sorting is by kind, then by name, both ordinal and ignoring case.
    /// </summary>
    private static void AddTableGroupByKind(DataSourceNode root, string groupName, string description, IEnumerable<TableInfo> tables, DataSourceType type)
        => AddTableGroup(root, groupName, description, tables.OrderBy(table => table.Kind, StringComparer.OrdinalIgnoreCase).ThenBy(table => table.Name, StringComparer.OrdinalIgnoreCase), type);

    /// <summary>A plain identifier (letter or underscore, then letters, digits, underscores or $), safe to write unquoted.</summary>
    private static bool IsSafeIdentifier(string? name) => !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_$]*$");

    /// <summary>The first group of the pattern's match that took part in it (one per alternative), or null.</summary>
    private static string? MatchFirstGroupAlt(string input, string pattern)
    {
        var match = Regex.Match(input, pattern);
        // Skip(1) drops group 0, the whole match. With the pattern "a(\d)|b(\d)" and the input
        // "b7", group 1 did not take part, so "7" is returned from group 2. A match in which no
        // group took part gives null.
        return match.Success ? match.Groups.Cast<Group>().Skip(1).FirstOrDefault(group => group.Success)?.Value : null;
    }

    /// <summary>
    /// No asynchronous work happens here; the normalized connection string is simply wrapped in a
    /// finished task.
    /// </summary>
    private static Task<string?> PrepareSourceConnectionStringForOperationAsync(string connectionString, DataSourceType type)
        => Task.FromResult<string?>(NormalizeConnectionString(type, connectionString));
}
