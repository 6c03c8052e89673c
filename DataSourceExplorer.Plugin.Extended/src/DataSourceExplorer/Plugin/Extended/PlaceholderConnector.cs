using System.Data;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// Shared skeleton for connectors that we haven't wired yet. Subclasses pick a
/// DataSourceType, supply a name, and feel free to override individual methods
/// as their driver lands. Anything left un-overridden reports no tables or
/// columns and answers queries with a table explaining that the connector
/// isn't wired up yet.
/// </summary>
public abstract class PlaceholderConnector : IDataSourceConnector
{
    protected abstract DataSourceType Handles { get; }
    public abstract string Name { get; }

    /// <summary>
    /// A blank or whitespace connection string is refused even when the type matches, so an
    /// unconfigured source is never handed to this connector.
    /// </summary>
    public virtual bool CanHandle(DataSourceType type, string connectionString) => type == Handles && !string.IsNullOrWhiteSpace(connectionString);
    /// <summary>
    /// Always reports failure, so a connector that is not wired yet never looks reachable.
    /// </summary>
    public virtual Task<bool> TestConnectionAsync(string connectionString) => Task.FromResult(false);
    public virtual Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString) => Task.FromResult<IReadOnlyList<TableInfo>>([]);
    public virtual Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) => Task.FromResult<IReadOnlyList<ColumnInfo>>([]);
    /// <summary>
    /// The reply is a table of explanatory lines, not an error, and it echoes the connection string
    /// back as given.
    /// </summary>
    public virtual Task<DataTable> QueryAsync(string connectionString, string sql) => Task.FromResult(DataTableBuilder.FromLines(new[] { Name + " connector isn't wired up yet.", StringTable.Text045(), "Connection string received: " + connectionString }));
    /// <summary>
    /// An empty sample query means the connector offers no starter query.
    /// </summary>
    public virtual string GetSampleQuery(TableInfo table) => "";
}
