/*
 * Serves an NFS share that the local file system can open as a directory. Each call resolves the
 * connection string to a root path through LocalSourceHelpers, which does all the listing, column
 * description, querying and sample-query building.
 */
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class NfsShareConnector : IDataSourceConnector
{
    public string Name => "NFS Share";
    public bool CanHandle(DataSourceType type, string connectionString) => type == DataSourceType.NfsShare && !string.IsNullOrWhiteSpace(connectionString);
    public Task<bool> TestConnectionAsync(string connectionString) => Task.FromResult(Directory.Exists(LocalSourceHelpers.ResolvePath(connectionString)));
    public Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        // Errors while listing the root, such as a missing or unreadable directory, give an empty
        // list.
        try { return Task.FromResult(LocalSourceHelpers.ListLocalTables(LocalSourceHelpers.ResolvePath(connectionString))); }
        catch { return Task.FromResult<IReadOnlyList<TableInfo>>(Array.Empty<TableInfo>()); }
    }
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) => Task.FromResult(LocalSourceHelpers.GetColumnDefinitions());
    /// <summary>
    /// RunQuery runs synchronously, so a path outside the root throws from this call rather than
    /// from the returned task.
    /// </summary>
    public Task<System.Data.DataTable> QueryAsync(string connectionString, string sql) => Task.FromResult(LocalSourceHelpers.RunQuery(LocalSourceHelpers.ResolvePath(connectionString), sql, StringTable.Text206()));
    public string? GetSampleQuery(TableInfo? table) => LocalSourceHelpers.BuildSampleQuery(table);
}
