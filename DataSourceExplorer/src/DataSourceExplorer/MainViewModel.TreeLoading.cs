/*
 * Builds the schema subtree shown under a data source node and provides a walk over the node tree.
 * LoadChildrenAsync returns early when the node's model already carries the schema cache marker,
 * unless a forced reload is asked for. If there is no connection string or no connector for it,
 * the method adds an explanatory group and returns. Otherwise it shows a "reading" placeholder,
 * lists tables off the UI thread and arranges them in a shape chosen by provider type. It then
 * swaps the finished root in and sets the marker. EnumerateDescendantNodes walks the view-model
 * tree depth-first and yields only the nodes flagged as data sources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using DataSourceExplorer.Services;
using ClosedXML.Excel;
using ResourceStrings = Localization.ResourceStrings;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The cache marker is written only at the very end, after the tree is built, so a call that
    /// returns early on a missing connection or factory, or throws while listing, leaves it unset
    /// and a later call tries again.
    /// </summary>
    private async Task LoadChildrenAsync(DataSourceNodeViewModel node, bool force = false)
    {
        // Only the presence of this key in the model's property bag is tested; the value stored
        // under it at the end does not matter.
        var cacheKey = ResourceStrings.SchemaCacheKey;
        if (force)
        {
            // A forced reload skips the cache test, so the listing runs again even when the marker
            // from an earlier load is present.
            RemoveStalePlaceholders(node);
        }
        else if (node.Model.Properties.ContainsKey(cacheKey))
        {
            // The marker is present from an earlier completed load, so the existing children stay
            // as they are.
            return;
        }

        // A node without a connection, or with a blank connection string, cannot be queried, so it
        // gets an explanatory group instead of a listing.
        if (!node.HasConnection || string.IsNullOrWhiteSpace(node.ConnectionString))
        {
            var missing = new DataSourceNode
            {
                DisplayName = LocalizationManager.Instance[ResourceStrings.TablesViewsStoredProceduresGroup],
                Type = node.Type,
                Kind = ResourceStrings.SchemaKind,
                Subtitle = ResourceStrings.EmptyDotNet,
                Description = LocalizationManager.Instance[ResourceStrings.NoTableViewStoredProcedureMetadataWasReturnedTheConfiguredUserDoesNotHaveMetadataAccessForThisDatabaseOrTheSelectedObjectTypesAreEmpty]
            };

            // The same message is repeated as a leaf so it is still visible after the group is
            // expanded.
            missing.Children.Add(new DataSourceNode
            {
                DisplayName = LocalizationManager.Instance[ResourceStrings.NoTableViewStoredProcedureMetadataWasReturnedTheConfiguredUserDoesNotHaveMetadataAccessForThisDatabaseOrTheSelectedObjectTypesAreEmpty],
                Type = DataSourceType.Unknown,
                Kind = ResourceStrings.QueryKind,
                Subtitle = ResourceStrings.EmptyDotNet,
                Description = ResourceStrings.EmptyDotNet
            });

            node.AddChild(missing);
            return;
        }

        var connectionString = node.ConnectionString;

        // The connector is chosen from both the provider type and the connection string; null
        // means no connector can list this source.
        var factory = connectorRegistry.Resolve(node.Type, connectionString);

        if (factory == null)
        {
            var unsupported = new DataSourceNode
            {
                DisplayName = LocalizationManager.Instance[ResourceStrings.TablesViewsStoredProceduresGroup],
                Type = node.Type,
                Kind = ResourceStrings.SchemaKind,
                Subtitle = ResourceStrings.EmptyDotNet,
                Description = LocalizationManager.Instance[ResourceStrings.SchemaExplorerNodeCountsAreNotAvailableForThisProviderTheProviderDoesNotPublicllyExposeATableViewStoredProcedureMetadataOwnerInterfaceOrTheLiveConnectionCouldNotBeAccessedWithTheConfiguredCredentials]
            };

            unsupported.Children.Add(new DataSourceNode
            {
                DisplayName = LocalizationManager.Instance[ResourceStrings.SchemaExplorerNodeCountsAreNotAvailableForThisProviderTheProviderDoesNotPublicllyExposeATableViewStoredProcedureMetadataOwnerInterfaceOrTheLiveConnectionCouldNotBeAccessedWithTheConfiguredCredentials],
                Type = DataSourceType.Unknown,
                Kind = ResourceStrings.QueryKind,
                Subtitle = ResourceStrings.EmptyDotNet,
                Description = ResourceStrings.EmptyDotNet
            });

            node.AddChild(unsupported);
            return;
        }

        // The status text and the temporary "reading" node are set before the first await so they
        // can appear while the listing runs.
        StatusText = LocalizationManager.Instance[ResourceStrings.ReadingTablesViewsStoredProcedures];
        RemoveStalePlaceholders(node);
        node.AddChild(CreateErrorNode(node.Type, LocalizationManager.Instance[ResourceStrings.TablesViewsStoredProceduresGroup], LocalizationManager.Instance[ResourceStrings.ReadingTablesViewsStoredProcedures]));
        // Yielding here gives the dispatcher a turn to render the status and placeholder before
        // the connector is called.
        await YieldToDispatcherAsync();

        // Task.Run moves the connector call, including any synchronous work before its first
        // await, off the calling thread. When called from the UI thread, the code after this await
        // returns to it, so the tree edits below run there.
        var tables = await Task.Run(() => factory.ListTablesAsync(connectionString));

        // The root's subtitle is the raw count of every listed entry, including entries that a
        // provider branch below filters out or hides.
        var root = new DataSourceNode
        {
            DisplayName = LocalizationManager.Instance[ResourceStrings.TablesViewsStoredProceduresGroup],
            Type = node.Type,
            Kind = ResourceStrings.SchemaKind,
            Subtitle = $"{tables.Count}",
            Description = ResourceStrings.DatabaseOriginallyViewedNode + factory.Name
        };

        // Db2 builds three levels, schema, then Parent, then members. For example, entries S/P1/X
        // and S/P1/Y become S > P1 > X, Y, each member named "S.P1.X" and so on.
        if (node.Type == DataSourceType.Db2)
        {
            foreach (var group in tables.GroupBy(t => t.Schema, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var packageName = string.IsNullOrWhiteSpace(group.Key) ? ResourceStrings.LibraryNotReturnedByTheProvider : group.Key;

                var packageNode = new DataSourceNode
                {
                    DisplayName = packageName,
                    Type = node.Type,
                    Kind = ResourceStrings.SchemaNodeKind,
                    Subtitle = $"{group.Count()}",
                    Description = ResourceStrings.Db2DataPackage
                };

                // A null Parent is grouped as an empty string, so all such entries share one group
                // with the placeholder procedure name.
                foreach (var procGroup in group.GroupBy(t => t.Parent ?? string.Empty, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var procedureName = string.IsNullOrWhiteSpace(procGroup.Key) ? ResourceStrings.ProcedureNameNotReturnedByTheProvider : procGroup.Key;
                    var members = procGroup
                        .Where(t => !IsViewKind(t))
                        .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // When every entry under a Parent is a view, no procedure node is made; the
                    // views are added straight to the package with a schema-qualified name. Views
                    // that share a Parent with non-views are excluded by the filter above and are
                    // not shown.
                    if (members.Count == 0)
                    {
                        foreach (var proc in procGroup.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            var qualifiedName = string.IsNullOrWhiteSpace(proc.Schema) ? proc.Name : $"{proc.Schema}.{proc.Name}";
                            packageNode.Children.Add(CreateTableOrViewNode(node.Type, proc, qualifiedName));
                        }

                        continue;
                    }

                    var procNode = new DataSourceNode
                    {
                        DisplayName = procedureName,
                        Type = node.Type,
                        Kind = ResourceStrings.SchemaNodeKind,
                        Subtitle = $"{members.Count}",
                        Description = ResourceStrings.DataSourceExplorerUsesTheProgramsViewTypeAndMemberNamesConfiguredForThisConnection
                    };

                    foreach (var member in members)
                    {
                        // The path uses the display names, so a missing schema or Parent puts the
                        // placeholder text into this qualified name.
                        procNode.Children.Add(CreateTableOrViewNode(node.Type, member, $"{packageName}.{procedureName}.{member.Name}"));
                    }

                    packageNode.Children.Add(procNode);
                }

                root.Children.Add(packageNode);
            }
        }
        else if (node.Type == DataSourceType.SqlServer || node.Type == DataSourceType.OleDb)
        {
            // SQL Server and OLE DB get two levels, schema then table, with schemas and tables
            // each sorted case-insensitively.
            foreach (var group in tables.GroupBy(t => t.Schema, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A blank schema key gets a placeholder display name, but the table's Schema
                // property below keeps the provider's own value.
                var schemaName = string.IsNullOrWhiteSpace(group.Key) ? ResourceStrings.DefaultSchemaSchemaNameNotReturnedByTheProvider : group.Key;

                var schemaNode = new DataSourceNode
                {
                    DisplayName = schemaName,
                    Type = node.Type,
                    Kind = ResourceStrings.SchemaNodeKind,
                    Subtitle = $"{group.Count()}",
                    Description = node.Type == DataSourceType.SqlServer ? ResourceStrings.SqlServerSchema : ResourceStrings.OleCatalogSchemaNodeOlePropertiesDoesNotExposeReliableSchemaTableViewOwnersInTheExplorer
                };

                foreach (var table in group.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var tableNode = new DataSourceNode
                    {
                        DisplayName = table.Name,
                        Type = node.Type,
                        Kind = ResourceStrings.TableViewKind,
                        Subtitle = table.Kind ?? string.Empty,
                        Description = $"{schemaName}.{table.Name}"
                    };

                    // These properties hold the provider's raw schema, name and kind rather than
                    // display text; a null kind is stored as the Unknown string.
                    tableNode.Properties[ResourceStrings.Schema] = table.Schema ?? ResourceStrings.EmptyDotNet;
                    tableNode.Properties[ResourceStrings.TableName] = table.Name;
                    tableNode.Properties[ResourceStrings.Kind] = table.Kind ?? ResourceStrings.Unknown;
                    // The placeholder child gives the table node something to expand; its text
                    // prompts the user to open the structure.
                    tableNode.Children.Add(new DataSourceNode
                    {
                        DisplayName = LocalizationManager.Instance[ResourceStrings.ClickToViewStructure],
                        Type = DataSourceType.Unknown,
                        Kind = ResourceStrings.QueryKind,
                        Subtitle = ResourceStrings.EmptyDotNet,
                        Description = ResourceStrings.EmptyDotNet
                    });
                    schemaNode.Children.Add(tableNode);
                }

                root.Children.Add(schemaNode);
            }
        }
        else if (node.Type == DataSourceType.IbmI)
        {
            // For IBM i, a library that holds any entry of kind "Table" shows only those entries;
            // otherwise it shows all of its entries.
            foreach (var group in tables.GroupBy(t => t.Schema, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                var schemaName = string.IsNullOrWhiteSpace(group.Key) ? ResourceStrings.LibraryNotReturnedByTheProvider : group.Key;
                // Kind is compared case-insensitively to the literal "Table", so views and other
                // kinds are dropped whenever at least one table exists.
                var libraryTables = group
                    .Where(t => string.Equals(t.Kind, "Table", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var schemaNode = new DataSourceNode
                {
                    DisplayName = schemaName,
                    Type = node.Type,
                    Kind = ResourceStrings.SchemaNodeKind,
                    Subtitle = $"{(libraryTables.Count > 0 ? libraryTables.Count : group.Count())}",
                    Description = ResourceStrings.IbmIDb2AMLibrary
                };

                var entries = libraryTables.Count > 0 ? libraryTables : group.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var table in entries)
                {
                    // In the fallback case the entry's own schema is stored, or the empty string
                    // when null, rather than the library display name.
                    var tableSchema = libraryTables.Count > 0 ? schemaName : table.Schema ?? ResourceStrings.EmptyDotNet;
                    var tableName = table.Name;
                    // Only real tables get a library-qualified description; fallback entries show
                    // the bare name.
                    var description = libraryTables.Count > 0 ? $"{schemaName}.{tableName}" : tableName;

                    var tableNode = new DataSourceNode
                    {
                        DisplayName = tableName,
                        Type = node.Type,
                        Kind = ResourceStrings.TableViewKind,
                        Subtitle = table.Kind ?? string.Empty,
                        Description = description
                    };

                    tableNode.Properties[ResourceStrings.Schema] = tableSchema;
                    tableNode.Properties[ResourceStrings.TableName] = tableName;
                    tableNode.Properties[ResourceStrings.Kind] = table.Kind ?? ResourceStrings.Unknown;
                    tableNode.Children.Add(new DataSourceNode
                    {
                        DisplayName = LocalizationManager.Instance[ResourceStrings.ClickToViewStructure],
                        Type = DataSourceType.Unknown,
                        Kind = ResourceStrings.QueryKind,
                        Subtitle = ResourceStrings.EmptyDotNet,
                        Description = ResourceStrings.EmptyDotNet
                    });
                    schemaNode.Children.Add(tableNode);
                }

                root.Children.Add(schemaNode);
            }
        }
        else if (node.Type == DataSourceType.SQLite)
        {
            // The SQLite buckets are separate filters over the whole list. The third matches the
            // Index kind, so an entry appears in at most one group.
            var tablesList = tables.Where(t => string.Equals(t.Kind, "Table", StringComparison.OrdinalIgnoreCase)).ToList();
            // Matching is case-insensitive on exact kind text, so an entry whose kind is neither
            // Table, View nor Index appears in no group.
            var viewsList = tables.Where(t => string.Equals(t.Kind, "View", StringComparison.OrdinalIgnoreCase)).ToList();
            var indexesList = tables.Where(t => string.Equals(t.Kind, "Index", StringComparison.OrdinalIgnoreCase)).ToList();

            // Groups are added in a fixed order: tables, views, then indexes.
            AddTableGroup(root, ResourceStrings.TablesGroup, ResourceStrings.SqliteBaseTablesFromSchemaSqliteMaster, tablesList, node.Type);
            AddTableGroup(root, ResourceStrings.ViewsGroup, ResourceStrings.SqliteViewsFromSchemaSqliteMaster, viewsList, node.Type);
            AddTableGroup(root, ResourceStrings.IndexesGroup, ResourceStrings.SqliteIndexesFromSchemaSqliteMaster, indexesList, node.Type);
        }
        else if (node.Type == DataSourceType.Teradata)
        {
            // Tables and views are picked by exact kind text, while the third list comes from
            // IsSupportedKind over the whole list, not from what the first two leave out.
            var tablesList = tables.Where(t => string.Equals(t.Kind, "Table", StringComparison.OrdinalIgnoreCase)).ToList();
            var viewsList = tables.Where(t => string.Equals(t.Kind, "View", StringComparison.OrdinalIgnoreCase)).ToList();
            var otherList = tables.Where(IsSupportedKind).ToList();

            AddTableGroupByName(root, ResourceStrings.TeradataTablesGroup, ResourceStrings.TeradataTablesDescription, tablesList, node.Type);
            AddTableGroupByName(root, ResourceStrings.TeradataViewsGroup, ResourceStrings.TeradataViewsDescription, viewsList, node.Type);
            AddTableGroupByName(root, ResourceStrings.TeradataOtherObjectsGroup, ResourceStrings.TeradataOtherObjectsDescription, otherList, node.Type);
        }
        else if (node.Type == DataSourceType.OceanBase)
        {
            // The two lists are a partition by IsViewKind, so every entry lands in exactly one of
            // them; views are added to the root before tables.
            var viewsList = tables.Where(IsViewKind).ToList();
            var tablesList = tables.Where(t => !IsViewKind(t)).ToList();

            AddTableGroupByKind(root, ResourceStrings.OceanBaseViewsGroup, ResourceStrings.OceanBaseViewsDescription, viewsList, node.Type);
            AddTableGroupByKind(root, ResourceStrings.OceanBaseTablesGroup, ResourceStrings.OceanBaseTablesDescription, tablesList, node.Type);
        }
        else
        {
            // Any other provider gets a flat list in the order the connector returned, with no
            // grouping or sorting.
            foreach (var table in tables)
            {
                // Example: schema "dbo" and name "Orders" give "dbo.Orders"; a blank schema gives
                // just "Orders".
                var qualifiedName = string.IsNullOrWhiteSpace(table.Schema) ? table.Name : $"{table.Schema}.{table.Name}";
                var child = new DataSourceNode
                {
                    DisplayName = qualifiedName,
                    Type = node.Type,
                    Kind = ResourceStrings.TableViewKind,
                    Subtitle = table.Kind ?? string.Empty,
                    Description = qualifiedName
                };

                child.Properties[ResourceStrings.Schema] = table.Schema ?? ResourceStrings.EmptyDotNet;
                child.Properties[ResourceStrings.TableName] = table.Name;
                child.Properties[ResourceStrings.Kind] = table.Kind ?? ResourceStrings.Unknown;
                child.Children.Add(new DataSourceNode
                {
                    DisplayName = LocalizationManager.Instance[ResourceStrings.ClickToViewStructure],
                    Type = DataSourceType.Unknown,
                    Kind = ResourceStrings.QueryKind,
                    Subtitle = ResourceStrings.EmptyDotNet,
                    Description = ResourceStrings.EmptyDotNet
                });
                root.Children.Add(child);
            }
        }

        // The finished root replaces the "reading" node added before the await and any earlier
        // tree, so only it remains.
        node.SetChildren(new[] { root });

        // For Excel sources reached over ODBC, a node for the workbook file is added after the
        // schema root.
        if (OdbcConnector.IsMicrosoftExcelConnectionString(connectionString))
        {
            var workbookPath = OdbcConnector.TryGetExcelWorkbookPath(connectionString);

            // The workbook node is added only when a path can be parsed from the connection string
            // and the file exists on disk.
            if (!string.IsNullOrWhiteSpace(workbookPath) && File.Exists(workbookPath))
            {
                node.AddChild(CreateWorkbookNode(node.Type, workbookPath));
            }
        }

        // Writing the marker last means only a load that got this far counts as cached; the
        // earlier returns never write it.
        node.Model.Properties[cacheKey] = ResourceStrings.RefreshReadCount;
        // Clears the "reading" status set before the listing.
        StatusText = ResourceStrings.EmptyDotNet;
    }

    /// <summary>
    /// Lazily yields the given node, if it is a data source, and then every data source among its
    /// descendants, in depth-first order. The recursion goes through all children even when a
    /// parent is not a data source, so data sources nested under grouping nodes are still found.
    /// </summary>
    private static IEnumerable<DataSourceNodeViewModel> EnumerateDescendantNodes(DataSourceNodeViewModel node)
    {
        if (node.IsDataSource)
        {
            yield return node;
        }

        foreach (var child in node.Children)
        {
            foreach (var descendant in EnumerateDescendantNodes(child))
            {
                yield return descendant;
            }
        }
    }
}
