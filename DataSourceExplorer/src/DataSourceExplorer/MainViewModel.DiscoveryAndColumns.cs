/*
 * Part of the main view model that fills the data source tree in three flows: type detection for a
 * user-defined data source, discovery of a target, and on-demand column loading for a table node.
 * Each flow updates StatusText as it runs, so the status bar shows progress and results. Detection
 * and discovery both end by refreshing the connection-type values. Column loading caches its
 * result on the node's property bag, so only the first expansion queries the connector.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AppUpdates;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Engine;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;

using Debug = System.Diagnostics.Debug;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using StatusBar = System.Windows.Controls.Primitives.StatusBar;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Runs only for the selected custom data source with a non-blank connection string. A type
    /// saved under the ConfiguredType property, parsed case-insensitively, is passed to the
    /// detector as a hint; unparsable values are ignored.
    /// </summary>
    private async Task DetectCustomDataSourceTypeAsync()
    {
        var node = SelectedEffectiveDataSource;
        if (node?.IsCustomDataSource != true || string.IsNullOrWhiteSpace(node.ConnectionString))
        {
            return;
        }

        var connectionString = node.ConnectionString;
        DataSourceType? dataSourceType = null;
        if (node.Model.Properties.TryGetValue(AppTextKeys.ConfiguredType, out var dataSourceTypeRaw) &&
            Enum.TryParse<DataSourceType>(dataSourceTypeRaw, ignoreCase: true, out var parsed))
        {
            dataSourceType = parsed;
        }

        StatusText = Localize("Loading database tables");
        try
        {
            // ConfigureAwait(true) resumes on the UI context, so the node and the bound status
            // properties are changed on the dispatcher thread.
            var result = await EndpointDetector.DetectAsync(connectionString, dataSourceType, default).ConfigureAwait(true);
            // The suggested connection string replaces the user's input only when that input has
            // no '=' and differs from the suggestion. For example, a bare host name can be
            // replaced, but a key=value string such as "Server=x;Database=y" is kept as typed.
            if (!string.IsNullOrWhiteSpace(result.SuggestedConnectionString) &&
                !connectionString.Contains('=', StringComparison.Ordinal) &&
                !string.Equals(connectionString, result.SuggestedConnectionString, StringComparison.Ordinal))
            {
                node.ConnectionString = result.SuggestedConnectionString;
            }

            ApplyDetectionToNode(node, result, dataSourceType);
            StatusText = result.Type == DataSourceType.Unknown
                ? LocalizeFormat("No known database detected: {0}", node.DisplayName)
                : LocalizeFormat("Loaded {0}: {1}", node.DisplayName, result.Type);
            RefreshConnectionConfigTypeValues();
        }
        catch (Exception ex)
        {
            AppLog.Error("Database table loading failed", ex, "Node: " + node.DisplayName + ".");
            StatusText = Localize("Database table loading failed: ") + Environment.NewLine + ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the details pane, the preview and every
            // command's enabled state reflect the node's current state.
            Raise(nameof(SelectedEffectiveDataSource));
            Raise(nameof(DatasourcePreview));
            RaiseCommandStates();
            ((RelayCommand)EditConnectionCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)TestConnectionCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)LoadTablesCommand).RaiseCanExecuteChanged();
            ((AsyncRelayCommand)RunSampleQueryCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// An empty target is allowed and is passed on as "". With no target kind selected, Directory
    /// is used.
    /// </summary>
    private async Task DiscoverAsync()
    {
        StatusText = LocalizationManager.Instance["Discovering"];
        var kind = SelectedTargetKind?.Kind ?? TargetKind.Directory;
        var target = TargetText?.Trim() ?? "";
        var request = new DiscoveryRequest { Kind = kind, Target = target };
        // Endpoint messages are gathered before the orchestrator runs, and both results go into
        // one root node.
        var messages = await DiscoverEndpointsAsync(request);
        var nodes = await discoveryOrchestrator.DiscoverAsync(request);
        var root = CreateDiscoveryNode(request, messages, nodes);
        // The root is upserted and duplicates are then removed, so discovering the same target
        // again does not add a second copy of the tree.
        var rootVm = UpsertRootNode(root);
        RemoveDuplicateRoots();
        ExpandNodeForSelection(rootVm);
        RecordTargetHistory(target);
        // The count is taken from the model tree before endpoint checking, which may change node
        // state afterwards.
        var nodeCount = CountNodes(root);
        await CheckEndpointsAsync(CancellationToken.None);
        RefreshConnectionConfigTypeValues();
        StatusText = string.Format(LocalizationManager.Instance["Discovery completed: {0} node(s)"], nodeCount) + ", " + root.DisplayName;
        PluginsStatus = BuildPluginsStatus();
        RefreshPluginsTabOnly();
    }

    /// <summary>
    /// Loads columns the first time a table-like node is expanded and replaces its children with a
    /// single Columns group. Exceptions from the connector are not caught here and go to the
    /// caller.
    /// </summary>
    private async Task LoadColumnsAsync(DataSourceNodeViewModel node)
    {
        // This marker is written only after a successful load. If the load throws, the marker
        // stays unset and the placeholder child still passes the next check, so a later expansion
        // tries again.
        var propertyKey = "ColumnsLoaded";
        if (node.Model.Properties.ContainsKey(propertyKey))
        {
            return;
        }

        // Placeholder and query children do not count as loaded content. Any other child means the
        // node already has real children, and the method leaves it unchanged.
        if (node.Children.Count > 0 && !node.Children.All(child => IsPlaceholderNode(child.Model) || child.Kind == Localization.ResourceStrings.QueryKind))
        {
            return;
        }

        var dataSource = GetContainingDataSource(node);
        if (dataSource == null || !dataSource.HasConnection || string.IsNullOrWhiteSpace(dataSource.ConnectionString))
        {
            return;
        }

        var connectionString = dataSource.ConnectionString;
        var connector = connectorRegistry.Resolve(dataSource.Type, connectionString);
        if (connector == null)
        {
            return;
        }

        // Falls back to an empty schema, the display name as the table name, and "Table" as the
        // kind.
        var schema = node.Model.Properties.TryGetValue("Schema", out var schemaValue) ? schemaValue : "";
        var name = node.Model.Properties.TryGetValue("Table", out var tableValue) ? tableValue : node.DisplayName;
        var table = new TableInfo
        {
            Schema = schema,
            Name = name,
            Kind = node.Model.Properties.TryGetValue("Kind", out var kindValue) ? kindValue : "Table"
        };

        StatusText = LocalizationManager.Instance["Loading columns"];
        // A placeholder child is shown while the columns load and is replaced at the end of the
        // method.
        node.SetChildren(new[]
        {
            new DataSourceNode
            {
                DisplayName = LocalizationManager.Instance["Loading columns"],
                Type = DataSourceType.Unknown,
                Kind = "Placeholder",
                Subtitle = string.Empty,
                Description = string.Empty
            }
        });

        // Yielding lets the dispatcher render the placeholder before the connector work starts.
        await YieldToDispatcherAsync();
        // Task.Run keeps the connector's synchronous parts off the UI thread; the await then
        // resumes on the UI context, where the tree is updated.
        var columns = await Task.Run(() => connector.ListColumnsAsync(connectionString, table));

        // The subtitle is the column count; for example, 12 columns show "12".
        var group = new DataSourceNode
        {
            DisplayName = LocalizationManager.Instance["Columns"],
            Type = dataSource.Type,
            Kind = "ColumnGroup",
            Subtitle = $"{columns.Count}",
            Description = "Connector: " + connector.Name
        };

        foreach (var column in columns)
        {
            var flags = new List<string> { column.IsNullable ? "NULL" : "NOT NULL" };
            if (column.IsPrimaryKey)
            {
                flags.Add("PK");
            }

            if (column.IsForeignKey)
            {
                flags.Add("FK");
            }

            // For example, a nullable foreign key column gives "int NULL, FK -> Orders.Id", and a
            // key column gives "int NOT NULL, PK".
            var detail = column.DataType + " " + string.Join(", ", flags);
            if (column.IsForeignKey && !string.IsNullOrWhiteSpace(column.ReferencesTable))
            {
                detail = detail + " -> " + column.ReferencesTable + "." + column.ReferencesColumn;
            }

            var columnNode = new DataSourceNode
            {
                DisplayName = column.Name,
                Type = dataSource.Type,
                Kind = "Column",
                Subtitle = detail,
                Description = detail
            };
            // A column with no ordinal is stored as an empty string, not left out.
            columnNode.Properties["Ordinal"] = column.Ordinal?.ToString() ?? "";
            columnNode.Properties["DataType"] = column.DataType;
            columnNode.Properties["Nullable"] = column.IsNullable ? "Yes" : "No";
            columnNode.Properties["PK"] = column.IsPrimaryKey ? "Yes" : "No";
            columnNode.Properties["FK"] = column.IsForeignKey ? "Yes" : "No";
            if (!string.IsNullOrWhiteSpace(column.ReferencesTable))
            {
                columnNode.Properties["ReferencesTable"] = column.ReferencesTable;
            }

            if (!string.IsNullOrWhiteSpace(column.ReferencesColumn))
            {
                columnNode.Properties["ReferencesColumn"] = column.ReferencesColumn;
            }

            group.Children.Add(columnNode);
        }

        // The group replaces the placeholder, and the marker is then set so later expansions
        // return at the first check.
        node.SetChildren(new[] { group });
        node.Model.Properties[propertyKey] = "true";
        StatusText = "";
    }
}
