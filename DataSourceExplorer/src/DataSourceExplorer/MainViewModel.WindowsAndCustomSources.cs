/*
 * Handles several jobs for the main view model: reporting whether an Excel workbook behind a data
 * source is locked, flattening the output and catalog views into DataTables, keeping the catalog
 * field selections in step with the UI, opening the app's dialogs and windows, and adding, editing
 * or removing custom data sources under one shared custom root node. A workbook path is resolved
 * from a node's properties or connection string and passed to FileLockChecker, and a lock detail
 * takes precedence over the endpoint status. Custom sources come back from a dialog with a
 * detection result that is written into the node's property bag, after which the root's child
 * count is recomputed and schema persistence is queued. Shared state includes catalogSelections,
 * RootNodes, SelectedNode and StatusText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using AppUpdates;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;
using OdbcConnector = DataSourceExplorer.Services.OdbcConnector;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Gets the status line for a source named by type text and display name. A workbook lock
    /// detail wins over the node's local endpoint status, and an unmatched node yields an empty
    /// string.
    /// </summary>
    public string ResolveDataSourceStatusDetail(string dataSourceType, string displayName)
    {
        // A blank display name returns early, so no node lookup runs for it.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return string.Empty;
        }

        // An unparseable type string becomes DataSourceType.Unknown before the lookup, so a bad
        // type never throws here.
        var effectiveNode = FindDataSourceNode(ParseDataSourceType(dataSourceType), displayName);
        if (TryGetWorkbookStatus(effectiveNode, out var detail))
        {
            return detail;
        }

        return effectiveNode?.LocalEndpointStatusDetail ?? string.Empty;
    }

    /// <summary>
    /// Finds the workbook path in precedence order: the detected file path property, then the
    /// configured File property, then a path pulled from the connection string. Returns null when
    /// none of them yields a non-blank value.
    /// </summary>
    private static string? ResolveWorkbookPath(DataSourceNodeViewModel? node)
    {
        if (node?.Model == null)
        {
            return null;
        }

        if (node.Model.Properties.TryGetValue(AppTextKeys.DetectedFilePath, out var detectedPath) &&
            !string.IsNullOrWhiteSpace(detectedPath))
        {
            return detectedPath;
        }

        if (node.Model.Properties.TryGetValue(AppTextKeys.File, out var configuredPath) &&
            !string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath;
        }

        // Last resort only: this runs just when neither property gave a usable path.
        var connectionWorkbookPath = DataSourceExplorer.Services.OdbcConnector.TryGetExcelWorkbookPath(node.ConnectionString);
        return string.IsNullOrWhiteSpace(connectionWorkbookPath) ? null : connectionWorkbookPath;
    }

    /// <summary>
    /// Returns true with the lock detail only when a workbook lock is found; every other outcome
    /// returns false with an empty detail.
    /// </summary>
    private static bool TryGetWorkbookStatus(DataSourceNodeViewModel? node, out string detail)
    {
        detail = string.Empty;

        if (node?.Model == null)
        {
            return false;
        }

        var connectionString = node.ConnectionString;
        var workbookPath = ResolveWorkbookPath(node);
        // The check is skipped when no path resolves and the connection string is not recognised
        // as Excel. If either condition holds, the lock check runs.
        if (string.IsNullOrWhiteSpace(workbookPath) &&
            !DataSourceExplorer.Services.OdbcConnector.IsMicrosoftExcelConnectionString(connectionString))
        {
            return false;
        }

        if (!FileLockChecker.IsFileLocked(workbookPath, out var lockDetail))
        {
            return false;
        }

        // The detail is assigned only on the locked path, so callers can rely on an empty detail
        // whenever the result is false.
        detail = lockDetail;
        return true;
    }

    /// <summary>
    /// Builds one "name=detail" entry for each selected source whose Excel workbook is locked.
    /// Entries are de-duplicated on source name plus workbook path, ignoring case. For example,
    /// three selections of "Sales" tables from the same locked workbook give a single "Sales=…"
    /// entry.
    /// </summary>
    private List<string> BuildSelectionKeys(IEnumerable<DataSourceExplorer.Services.CatalogSelectionItem> selections,
        IReadOnlyDictionary<string, string>? connMap = null)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null selection sequence is treated as empty, so the result is an empty list rather
        // than an exception.
        foreach (var selection in selections ?? Enumerable.Empty<DataSourceExplorer.Services.CatalogSelectionItem>())
        {
            var sourceName = selection.DataSourceName?.Trim() ?? string.Empty;
            // Selections whose source name is blank after trimming are skipped before any lock
            // check runs.
            if (sourceName.Length == 0)
                continue;
            var workbookPath = DataSourceExplorer.Services.OdbcConnector.TryGetExcelWorkbookPath(
                ResolveConnectionString(selection, connMap));
            if (!FileLockChecker.IsFileLocked(workbookPath, out var detail))
                continue;

            // The ":" join keys on both name and path, so the same source name pointing at two
            // different locked workbooks still produces two entries.
            var workbookKey = sourceName + ":" + workbookPath;
            if (!seen.Add(workbookKey))
                continue;

            result.Add(sourceName + "=" + detail);
        }
        return result;
    }

    /// <summary>
    /// Parses ignoring case, so "excel" and "EXCEL" parse alike. Null, blank or unrecognised text
    /// falls back to Unknown.
    /// </summary>
    private static DataSourceType ParseDataSourceType(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && Enum.TryParse<DataSourceType>(value, true, out var type)
            ? type
            : DataSourceType.Unknown;
    }

    /// <summary>
    /// Returns an empty string, never null or DBNull, when the row has no backing table, the column
    /// is absent, the value is DBNull, or reading it throws. Export cells therefore always get a
    /// value.
    /// </summary>
    private static object GetCellValueOrNull(System.Data.DataRowView row, string columnName)
    {
        try
        {
            if (row.DataView?.Table is not DataTable table || !table.Columns.Contains(columnName))
            {
                return string.Empty;
            }

            var value = row[columnName];
            return value == DBNull.Value
                ? string.Empty
                : value;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Projects <see cref="OutputDataView"/> into a flat output table: visible columns only,
    /// in the order given by their <see cref="OutputDataColumnConfig.Order"/>, with the
    /// configured header captions.
    /// </summary>
    internal DataTable BuildOutputDataTable()
    {
        // Only visible columns take part, sorted by Order. The index of each column in this list
        // becomes its cell position in the rows below.
        var visibleColumns = OutputDataColumns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.Order)
            .ToList();

        var table = new DataTable("Output");
        foreach (var column in visibleColumns)
        {
            // Columns are named by display caption. DataTable throws on a duplicate column name,
            // so two visible columns with identical captions would make this Add fail.
            table.Columns.Add(column.DisplayName);
        }

        // With no view loaded, the table still carries the headers but has no rows.
        if (OutputDataView == null)
        {
            return table;
        }

        // A DataView enumerates rows in its current sort and filter, so the export mirrors what
        // the view presents.
        foreach (DataRowView row in OutputDataView)
        {
            var newRow = table.NewRow();
            for (var i = 0; i < visibleColumns.Count; i++)
            {
                var key = visibleColumns[i].Key;
                // Cells are written by position, matching the header order built above; a key the
                // rows lack exports as an empty cell.
                newRow[i] = GetCellValueOrNull(row, key);
            }

            table.Rows.Add(newRow);
        }

        return table;
    }

    /// <summary>Removes the selected catalog row from the selected fields.</summary>
    private void RemoveSelectedCatalogEntry()
    {
        try
        {
            var selectedEntry = SelectedDataCatalogEntry;
            if (selectedEntry == null)
            {
                return;
            }

            // catalogSelections maps a table key to its set of selected field names.
            var key = selectedEntry.Key;
            var fieldName = selectedEntry.FieldName;
            if (catalogSelections.TryGetValue(key, out var selectedFields))
            {
                selectedFields.Remove(fieldName);
                // A table with no fields left is dropped, so no empty selection entries are saved.
                if (selectedFields.Count == 0)
                {
                    catalogSelections.Remove(key);
                }
            }

            // The selection is cleared first. The schema entries and catalog rows are then rebuilt
            // from the updated selections, persisted, and the command states refreshed.
            SelectedDataCatalogEntry = null;
            RefreshCatalogSchemaEntries();
            BuildDataCatalogEntries();
            SaveCatalogSelections();
            RaiseDataCatalogCommandsChanged();
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the UI keeps running even if a rebuild or save
            // throws.
            AppLog.Error("MainViewModel", ex, AppTextKeys.MvmLogRemoveSelectedDataCatalogRow);
        }
    }

    /// <summary>Clears every selected table/field pair and the loaded column lists.</summary>
    private void ClearCatalogState()
    {
        try
        {
            // Both the selections and the cached column info are cleared, so the next load fetches
            // columns afresh.
            catalogSelections.Clear();
            columnInfoByTable.Clear();
            CatalogSchemaEntries.Clear();
            DataCatalogEntries.Clear();
            SelectedDataCatalogEntry = null;
            // Saving after the clear persists an empty selection set, which replaces any saved
            // selections.
            SaveCatalogSelections();
            RaiseDataCatalogCommandsChanged();
            RaiseOutputCommandsChanged();
        }
        catch (Exception ex)
        {
            AppLog.Error("MainViewModel", ex, AppTextKeys.MvmLogRemoveAllDataCatalogRows);
        }
    }

    /// <summary>Builds a table from the catalog rows.</summary>
    internal DataTable BuildCatalogTable()
    {
        // Nine text columns in a fixed order. The positional Rows.Add below must supply values in
        // this same order.
        var dt = new DataTable("DataCatalog");
        dt.Columns.Add(AppTextKeys.MvmColSourceType);
        dt.Columns.Add(AppTextKeys.MvmColSourceName);
        dt.Columns.Add(AppTextKeys.MvmColTableName);
        dt.Columns.Add(AppTextKeys.MvmColFieldName);
        dt.Columns.Add(AppTextKeys.MvmColDataType);
        dt.Columns.Add(AppTextKeys.MvmColNullable);
        dt.Columns.Add(AppTextKeys.MvmColIsPrimaryKey);
        dt.Columns.Add(AppTextKeys.MvmColIsForeignKey);
        dt.Columns.Add(AppTextKeys.MvmColIsForeignKeyReference);

        foreach (var entry in DataCatalogEntries)
        {
            // The three boolean flags are written as the AppTextKeys.True and AppTextKeys.False
            // texts rather than as bool values, because every column here is text.
            dt.Rows.Add(
                entry.DataSourceType,
                entry.DataSourceName,
                entry.TableOrDocument,
                entry.SelectedFieldOrDocument,
                entry.DataType,
                entry.IsNullable ? AppTextKeys.True : AppTextKeys.False,
                entry.IsPrimaryKey ? AppTextKeys.True : AppTextKeys.False,
                entry.IsForeignKey ? AppTextKeys.True : AppTextKeys.False,
                entry.References);
        }

        return dt;
    }

    /// <summary>
    /// Trims all inputs. For File, Excel and Access types the field is returned as is. For any
    /// other type, a leading "sourceName." prefix is removed, ignoring case. Example: type
    /// "SqlServer", source "Sales", field "sales.Orders" gives "Orders"; field "dbo.Orders" is
    /// unchanged.
    /// </summary>
    private static string StripOwnerPrefix(string effectiveSourceType, string sourceName, string fieldName)
    {
        try
        {
            var effectiveType = (effectiveSourceType ?? string.Empty).Trim();
            var effectiveSourceName = (sourceName ?? string.Empty).Trim();
            var effectiveFieldName = (fieldName ?? string.Empty).Trim();

            // A blank field name returns empty before any type or prefix check.
            if (string.IsNullOrWhiteSpace(effectiveFieldName))
            {
                return string.Empty;
            }

            if (string.Equals(effectiveType, AppTextKeys.FileSource, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(effectiveType, AppTextKeys.ExcelSource, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(effectiveType, AppTextKeys.AccessSource, StringComparison.OrdinalIgnoreCase))
            {
                return effectiveFieldName;
            }

            // Without a source name there is no prefix to match, so the trimmed field is returned
            // unchanged.
            if (!string.IsNullOrWhiteSpace(effectiveSourceName))
            {
                var prefix = effectiveSourceName + ".";
                if (effectiveFieldName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return effectiveFieldName.Substring(prefix.Length);
                }
            }

            return effectiveFieldName;
        }
        catch
        {
            // On any exception the untrimmed original field is returned, or empty when it was
            // null.
            return fieldName ?? string.Empty;
        }
    }

    /// <summary>
    /// Joins table and field into one path. File, Excel and Access types use Path.Combine; every
    /// other type uses a dot. Example: table "Sheet1" and field "A" give "Sheet1.A" for a database
    /// type and "Sheet1\A" on Windows for a file type.
    /// </summary>
    private static string? CombinePathParts(string? sourceType, string? tableName, string? fieldName)
    {
        try
        {
            var effectiveSourceType = (sourceType ?? string.Empty).Trim();
            if (string.Equals(effectiveSourceType, AppTextKeys.FileSource, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(effectiveSourceType, AppTextKeys.ExcelSource, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(effectiveSourceType, AppTextKeys.AccessSource, StringComparison.OrdinalIgnoreCase))
            {
                // When both parts are blank the field name comes back as given, which may be null
                // or whitespace.
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    return fieldName;
                }

                return string.IsNullOrWhiteSpace(fieldName)
                    ? tableName
                    : Path.Combine(tableName, fieldName);
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                return fieldName;
            }

            return string.IsNullOrWhiteSpace(fieldName)
                ? tableName
                : tableName + "." + fieldName;
        }
        catch
        {
            // If the combine throws, this falls back to the dot form regardless of source type.
            return string.IsNullOrWhiteSpace(tableName)
                ? fieldName
                : tableName + "." + fieldName;
        }
    }

    /// <summary>
    /// Returns true only after showing the lock message, so a caller can stop its own action.
    /// Non-Excel connection strings and unlocked workbooks return false without any UI.
    /// </summary>
    private bool ShowWorkbookStatus(string connectionString, string title)
    {
        if (!DataSourceExplorer.Services.OdbcConnector.IsMicrosoftExcelConnectionString(connectionString))
        {
            return false;
        }

        var workbookPath = DataSourceExplorer.Services.OdbcConnector.TryGetExcelWorkbookPath(connectionString);
        if (!FileLockChecker.IsFileLocked(workbookPath, out var detail))
        {
            return false;
        }

        // The lock detail goes to the status bar as well as the message box, so it stays visible
        // after the box is closed.
        StatusText = detail;
        MessageBox.Show(detail, title, MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Unlike ShowWorkbookStatus, there is no Excel connection-string check here. Whether the lock
    /// check runs depends only on ResolveWorkbookPath for the node.
    /// </summary>
    private bool ShowNodeWorkbookStatus(DataSourceNodeViewModel? node, string title)
    {
        if (!FileLockChecker.IsFileLocked(ResolveWorkbookPath(node), out var detail))
        {
            return false;
        }

        StatusText = detail;
        MessageBox.Show(detail, title, MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// Runs only for graph nodes, and aborts when the node's workbook is locked. Otherwise it
    /// gathers chart settings from the node's properties, renders an SVG and shows it in a modal
    /// window.
    /// </summary>
    private void ShowGraphPreview()
    {
        if (SelectedNode?.IsGraph != true)
        {
            return;
        }

        if (ShowNodeWorkbookStatus(SelectedNode, AppTextKeys.ExcelStatusConnectionCheckFailed))
        {
            return;
        }

        var filePath = SelectedNode.Model.Properties.TryGetValue(AppTextKeys.DetectedFilePath, out var pathValue)
            ? pathValue
            : string.Empty;
        // The connection string is read from the node's property bag, not from
        // node.ConnectionString.
        var connectionString = SelectedNode.Model.Properties.TryGetValue(AppTextKeys.ConnectionString, out var connectionValue)
            ? connectionValue
            : string.Empty;
        // The X category falls back to the node's subtitle when no explicit property is set, and
        // the grouping column falls back to empty.
        var xCategory = SelectedNode.Model.Properties.TryGetValue(AppTextKeys.XCategory, out var categoryValue)
            ? categoryValue
            : SelectedNode.Subtitle;
        var groupingColumn = SelectedNode.Model.Properties.TryGetValue(AppTextKeys.GroupingColumn, out var groupingValue)
            ? groupingValue
            : string.Empty;
        // Both the file path and the connection string are required; missing either gives a prompt
        // to select a data source node instead of a render.
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(connectionString))
        {
            var msg = AppTextKeys.ErrSelectDataSourceNode;
            StatusText = msg;
            MessageBox.Show(msg, AppTextKeys.GraphTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var svg = ChartSvgExporter.RenderChartFile(filePath,
                connectionString,
                SelectedNode.DisplayName,
                xCategory,
                groupingColumn);
            // With a grouping column the title reads "category × grouping", for example "Region ×
            // Year"; without one it is just the category.
            var graphTitle = string.IsNullOrWhiteSpace(groupingColumn) ? xCategory : xCategory + " × " + groupingColumn;
            var window = new GraphPreviewWindow(SelectedNode.DisplayName, graphTitle, svg)
            {
                Owner = Application.Current?.MainWindow
            };
            window.ShowDialog();
            // This status is set only after the modal window closes, because ShowDialog blocks
            // until then.
            StatusText = AppTextKeys.ActionGenerateGraph + SelectedNode.DisplayName + ".";
        }
        catch (Exception ex)
        {
            // Render or window failures surface both in the status bar and in an error box;
            // nothing is rethrown.
            StatusText = AppTextKeys.ErrorPrefix + ex.Message;
            MessageBox.Show(ex.Message, AppTextKeys.GraphTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the modal DetailsWindow for the currently selected node.
    /// No-op when there is no selection.
    /// </summary>
    private void ShowDetails()
    {
        if (SelectedNode == null)
        {
            return;
        }

        var window = new DetailsWindow(SelectedNode.Model)
        {
            Owner = Application.Current.MainWindow
        };
        window.ShowDialog();
    }

    private void ShowLog()
    {
        // Opens a modeless log window, so each call creates another one.
        new DataSourceExplorer.Views.LogWindow { Owner = Application.Current?.MainWindow }.Show();
    }

    private void ShowHelp()
    {
        HelpCenter.Show(AppTextKeys.HelpAbout);
    }

    /// <summary>
    /// Keeps a single Get Started window: an open one is restored if minimized and brought forward,
    /// and otherwise a new one is created.
    /// </summary>
    private void ShowGetStarted()
    {
        try
        {
            var existing = Application.Current?.Windows
                .OfType<DataSourceExplorer.Views.GetStartedWindow>()
                .FirstOrDefault();
            if (existing is not null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                existing.Focus();
                return;
            }

            var window = new DataSourceExplorer.Views.GetStartedWindow
            {
                Owner = Application.Current?.MainWindow,
                DataContext = this
            };
            window.Show();
        }
        catch (Exception ex)
        {
            AppLog.Error("MainViewModel", ex, AppTextKeys.MvmLogOpenGetStartedWindow);
            MessageBox.Show(ex.Message,
                LocalizationManager.Instance[AppTextKeys.GetStartedTitle],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ShowSupportChat()
    {
        // The selected node's help topic is passed through even when it is null, for example when
        // nothing is selected.
        SupportChatCenter.Show(SelectedNode?.HelpTopicId);
    }

    private void ShowContextHelp()
    {
        var topicId = SelectedNode?.HelpTopicId;
        // A blank or missing topic falls back to the About help page.
        HelpCenter.Show(string.IsNullOrWhiteSpace(topicId) ? AppTextKeys.HelpAbout : topicId);
    }

    private void ManagePlugins()
    {
        var dialog = new PluginManagerWindow(pluginCatalog)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
        // After the dialog closes, the status is rebuilt and persistence is queued whether or not
        // anything changed.
        PluginsStatus = BuildPluginsStatus();
        QueuePluginPersistence();
    }

    private DataSourceNodeViewModel? FindFirstRootNode()
    {
        // The custom root is the first top-level node flagged as custom; any later ones are
        // ignored.
        return RootNodes.FirstOrDefault(r => r.IsCustomDataSource);
    }

    /// <summary>
    /// Returns the existing custom root or creates one lazily, appending it to the end of RootNodes
    /// already expanded.
    /// </summary>
    private DataSourceNodeViewModel EnsureRootNode()
    {
        var existing = FindFirstRootNode();
        if (existing != null)
        {
            return existing;
        }

        var rootModel = new DataSourceNode
        {
            DisplayName = Localize(AppTextKeys.CustomDataSource),
            Type = DataSourceType.Custom,
            Kind = AppTextKeys.ExplorerNodeKindGroup,
            Subtitle = LocalizeFormat(AppTextKeys.XGroupHeaderFormat, new object[] { 0 }),
            Description = Localize(AppTextKeys.CustomDataGroupDescription)
        };
        // The IsCustom flag is what FindFirstRootNode relies on to find this root again.
        rootModel.Properties[AppTextKeys.IsCustom] = bool.TrueString;
        rootModel.Properties[AppTextKeys.RuleId] = AppTextKeys.CustomDataSourceId;

        var root = new DataSourceNodeViewModel(rootModel, null);
        root.IsExpanded = true;
        RootNodes.Add(root);
        return root;
    }

    /// <summary>
    /// Needs both a host and a port. Example: host "db01" with port 5432 gives "db01", the
    /// separator, then "5432". A missing value for either yields an empty string.
    /// </summary>
    private static string FormatEndpoint(ConnectionResult result)
    {
        if (string.IsNullOrWhiteSpace(result.Host) || result.Port is null)
        {
            return string.Empty;
        }

        return $"{result.Host}{AppTextKeys.HostPortSeparator}{result.Port.Value}";
    }

    private string FormatDetectionLabel(ConnectionResult result)
    {
        // Unknown is shown as localized text; every other type shows its enum name.
        var typeText = result.Type == DataSourceType.Unknown
            ? Localize(AppTextKeys.Unknown)
            : result.Type.ToString();
        var endpoint = FormatEndpoint(result);

        // Without an endpoint the label is just the type text.
        return string.IsNullOrWhiteSpace(endpoint) ? typeText : typeText + AppTextKeys.EpisodeSep + endpoint;
    }

    private void UpdateRootClassification(DataSourceNodeViewModel root)
    {
        // Counts only children whose IsCustom property parses as true. bool.TryParse ignores case,
        // so "true" and "True" both count, and missing or non-boolean values do not.
        var customCount = root.Model.Children.Count(child =>
            child.Properties.TryGetValue(AppTextKeys.IsCustom, out var value) &&
            bool.TryParse(value, out var isCustom) &&
            isCustom);

        root.UpdateClassification(
            DataSourceType.Custom,
            LocalizeFormat(AppTextKeys.XGroupHeaderFormat, new object[] { customCount }),
            Localize(AppTextKeys.CustomDataGroupDescription));
    }

    /// <summary>
    /// Overwrites the node's detection properties from a fresh result. Optional values that are now
    /// absent are removed, so stale host, port or configured-type entries do not linger from an
    /// earlier detection.
    /// </summary>
    private void ApplyDetectionToNode(DataSourceNodeViewModel node, ConnectionResult result, DataSourceType? configuredType)
    {
        // The type is captured before UpdateClassification changes it, because the comparison
        // below needs the old value.
        var previousType = node.Type;
        node.Model.Properties[AppTextKeys.DetectedType] = result.Type.ToString();
        node.Model.Properties[AppTextKeys.DetectedNamedDetectedType] = result.DetectedType.ToString();
        node.Model.Properties[AppTextKeys.DetectionStatus] = result.Status;
        node.Model.Properties[AppTextKeys.DetectionEvidence] = result.Evidence;
        node.Model.Properties[AppTextKeys.DetectionReachable] = result.Reachable.ToString();

        if (configuredType.HasValue)
        {
            node.Model.Properties[AppTextKeys.ConfiguredType] = configuredType.Value.ToString();
        }
        else
        {
            node.Model.Properties.Remove(AppTextKeys.ConfiguredType);
        }

        if (!string.IsNullOrWhiteSpace(result.Host))
        {
            node.Model.Properties[AppTextKeys.DetectedHost] = result.Host!;
        }
        else
        {
            node.Model.Properties.Remove(AppTextKeys.DetectedHost);
        }

        if (result.Port.HasValue)
        {
            // The port is written with the invariant culture so the stored text does not vary with
            // the user's locale.
            node.Model.Properties[AppTextKeys.DetectedPort] = result.Port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            node.Model.Properties.Remove(AppTextKeys.DetectedPort);
        }

        // Placeholders are removed only when the detected type actually changed; a re-detection
        // with the same type keeps them.
        if (previousType != result.Type)
        {
            RemoveStalePlaceholders(node);
        }

        node.UpdateClassification(result.Type, FormatDetectionLabel(result), result.Evidence);
        node.SetLocalEndpointStatus(
            result.Reachable
                ? AppTextKeys.Connected
                : AppTextKeys.NotConnected,
            result.Evidence,
            DateTimeOffset.Now);
    }

    /// <summary>
    /// Shows the custom source dialog. On confirmation it builds a child node under the custom root
    /// from the dialog result, sets its endpoint status, selects it and queues persistence.
    /// Cancelling or a null result changes nothing.
    /// </summary>
    private void AddCustomDataSource()
    {
        var dialog = new CustomDataSourceWindow(null)
        {
            Owner = Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true || dialog.Result is not { } result)
        {
            return;
        }

        var root = EnsureRootNode();
        // Children are materialized before the add; the new child's view model is then found among
        // root.Children by reference to its model.
        root.EnsureChildrenMaterialized();
        var child = new DataSourceNode
        {
            DisplayName = result.DisplayName,
            Type = result.Detection.Type,
            Kind = AppTextKeys.DataSourceType,
            Subtitle = FormatDetectionLabel(result.Detection),
            Description = result.Detection.Evidence,
            ConnectionString = result.ConnectionString
        };
        // The GUID in "N" form, 32 hex digits without hyphens, is the identity
        // RemoveCustomDataSource later matches on.
        child.Properties[AppTextKeys.CustomSourceId] = Guid.NewGuid().ToString("N");
        child.Properties[AppTextKeys.IsCustom] = bool.TrueString;
        child.Properties[AppTextKeys.DetectedType] = result.Detection.Type.ToString();
        child.Properties[AppTextKeys.DetectedNamedDetectedType] = result.Detection.DetectedType.ToString();
        child.Properties[AppTextKeys.DetectionStatus] = result.Detection.Status;
        child.Properties[AppTextKeys.DetectionEvidence] = result.Detection.Evidence;
        child.Properties[AppTextKeys.DetectionReachable] = result.Detection.Reachable.ToString();
        // On a new node, optional values are simply left unset when absent; there is nothing stale
        // to remove.
        if (result.ConfiguredType.HasValue)
        {
            child.Properties[AppTextKeys.ConfiguredType] = result.ConfiguredType.Value.ToString();
        }

        if (!string.IsNullOrWhiteSpace(result.Detection.Host))
        {
            child.Properties[AppTextKeys.DetectedHost] = result.Detection.Host!;
        }

        if (result.Detection.Port.HasValue)
        {
            child.Properties[AppTextKeys.DetectedPort] = result.Detection.Port.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        root.AddChild(child);
        // The count is recomputed after the add, so the header includes the new source.
        UpdateRootClassification(root);
        root.IsExpanded = true;

        var vm = root.Children.FirstOrDefault(node => ReferenceEquals(node.Model, child));
        if (vm != null)
        {
            vm.SetLocalEndpointStatus(
                result.Detection.Reachable
                    ? AppTextKeys.Connected
                    : AppTextKeys.NotConnected,
                result.Detection.Evidence,
                DateTimeOffset.Now);
            vm.IsSelected = true;
            SelectedNode = vm;
        }

        // The type shown matches FormatDetectionLabel: localized Unknown, otherwise the enum name.
        StatusText = LocalizeFormat(AppTextKeys.StatusCustomDataSourceAdded, new object[]
        {
            result.DisplayName,
            result.Detection.Type == DataSourceType.Unknown
                ? Localize(AppTextKeys.Unknown)
                : result.Detection.Type.ToString()
        });
        QueueCatalogSchemaPersistence();
        Raise(nameof(SelectedNode));
    }

    /// <summary>
    /// Only the effective selection is edited, and only when it is a custom source. The detection
    /// result is applied through ApplyDetectionToNode, so absent optional properties are removed.
    /// </summary>
    private void EditCustomDataSource()
    {
        var effectiveNode = SelectedEffectiveDataSource;
        if (effectiveNode?.IsCustomDataSource != true)
        {
            return;
        }

        var dialog = new CustomDataSourceWindow(effectiveNode)
        {
            Owner = Application.Current?.MainWindow
        };

        if (dialog.ShowDialog() != true || dialog.Result is not { } result)
        {
            return;
        }

        effectiveNode.UpdateDisplayName(result.DisplayName);
        effectiveNode.ConnectionString = result.ConnectionString;
        ApplyDetectionToNode(effectiveNode, result.Detection, result.ConfiguredType);
        StatusText = LocalizeFormat(AppTextKeys.StatusCustomDataSourceUpdated, new object[] { result.DisplayName });
        QueueCatalogSchemaPersistence();
        Raise(nameof(SelectedEffectiveDataSource));
        Raise(nameof(SelectedDataCatalogEntry));
        Raise(nameof(SelectedNode));
        // The connection string may have changed, so the test, load and sample commands
        // re-evaluate whether they can run, along with the custom source commands.
        RaiseCommandStates();
        (TestConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (LoadTablesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RunSampleQueryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Requires a custom source with a parent and a Yes confirmation. The parent's children are
    /// rebuilt without the matching source, and selection moves to the parent.
    /// </summary>
    private void RemoveCustomDataSource()
    {
        var effectiveNode = SelectedEffectiveDataSource;
        if (effectiveNode?.IsCustomDataSource != true || effectiveNode.Parent == null)
        {
            return;
        }

        var confirmation = MessageBox.Show(LocalizeFormat(AppTextKeys.ConfirmRemove, new object[] { effectiveNode.DisplayName }),
            Localize(AppTextKeys.RemoveCustomDataSource),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        var root = effectiveNode.Parent;
        // Children with no CustomSourceId are always kept. Any child whose id matches ignoring
        // case is dropped, so two children sharing an id would both go.
        var remaining = root.Model.Children.Where(child =>
            !child.Properties.TryGetValue(AppTextKeys.CustomSourceId, out var id) ||
            !string.Equals(id, effectiveNode.Model.Properties[AppTextKeys.CustomSourceId], StringComparison.OrdinalIgnoreCase)).ToList();
        root.SetChildren(remaining);
        UpdateRootClassification(root);
        root.IsExpanded = true;
        // Selection moves to the root, so it no longer points at the removed node.
        SelectedNode = root;
        StatusText = LocalizeFormat(AppTextKeys.StatusCustomDataSourceRemoved, new object[] { effectiveNode.DisplayName });
        QueueCatalogSchemaPersistence();
        RaiseCommandStates();
    }

    /// <summary>
    /// Each command is refreshed only if it has the expected command type; otherwise that cast
    /// yields null and it is skipped.
    /// </summary>
    private void RaiseCommandStates()
    {
        (EditCustomDataSourceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RemoveCustomDataSourceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (DetectCustomDataSourceTypeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void EditConnection()
    {
        var effectiveNode = SelectedEffectiveDataSource;
        if (effectiveNode == null)
        {
            return;
        }

        // The dialog edits the node in place, so the connection string is captured first to detect
        // a change afterwards.
        var originalConn = effectiveNode.ConnectionString;
        var dialog = new EditConnectionWindow(effectiveNode)
        {
            Owner = Application.Current!.MainWindow
        };
        dialog.ShowDialog();
        originalConn = originalConn ?? string.Empty;
        var currentConn = effectiveNode.ConnectionString ?? string.Empty;
        // Null and empty count as equal, and the comparison is ordinal and case-sensitive, so a
        // change only in letter case still counts as a change.
        var needsSchemaRefresh = !string.Equals(originalConn, currentConn, StringComparison.Ordinal);
        if (needsSchemaRefresh)
        {
            QueueCatalogSchemaPersistence();
        }

        Raise(nameof(SelectedEffectiveDataSource));
        RaiseCommandStates();
        (TestConnectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (LoadTablesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RunSampleQueryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();

        // If the connection changed, re-check the endpoint in the background.
        if (needsSchemaRefresh)
        {
            // The check is not awaited, so this method returns while the check runs. The node
            // passed is the effective selection read again at this point.
            _ = CheckNodeEndpointAsync(SelectedEffectiveDataSource, CancellationToken.None);
        }
    }

    /// <summary>
    /// Sets the node's connected state with a fallback detail when none is given, and records the
    /// check time shared with the last-checked texts, raising their changes.
    /// </summary>
    private void SetReachabilityStatus(DataSourceNodeViewModel node, bool isConnected, string detail)
    {
        var now = DateTimeOffset.Now;
        node.SetLocalEndpointStatus(isConnected ? AppTextKeys.Connected : AppTextKeys.NotConnected,
            string.IsNullOrWhiteSpace(detail) ? isConnected ? AppTextKeys.ExcelStatusConnected : AppTextKeys.NotConnectedDetail : detail,
            now);
        lastCheckedAt = now;
        Raise(nameof(LastConnectionSuccessText));
        Raise(nameof(LocalEndpointLastCheckedText));
        Raise(nameof(LocalEndpointRefreshScopeStatusText));
        Raise(nameof(SelectedNode));
    }

    private List<DataSourceExplorer.Services.CatalogSelectionItem> GetCatalogSelection()
    {
        // Builds a snapshot: each key becomes a CatalogSelectionItem with its type as enum text,
        // and ToList copies the field set, so later edits to catalogSelections do not change the
        // returned items.
        return catalogSelections
            .Select(kv => new CatalogSelectionItem { DataSourceName = kv.Key.DataSourceName, DataSourceType = kv.Key.DataSourceType.ToString(), TableKind = kv.Key.TableKind, Schema = kv.Key.Schema, Name = kv.Key.Name, Fields = kv.Value.ToList() })
            .ToList();
    }
}
