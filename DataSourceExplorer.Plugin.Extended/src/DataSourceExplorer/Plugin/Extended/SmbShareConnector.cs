/*
 * Serves an SMB share that the local file system can open as a directory. Every member resolves
 * the connection string to a root path and hands the work to LocalSourceHelpers, so behaviour
 * matches the other directory-backed connectors.
 */
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class SmbShareConnector : IDataSourceConnector
{
    public string Name => "SMB Share";
    public bool CanHandle(DataSourceType type, string connectionString) => type == DataSourceType.SmbShare && !string.IsNullOrWhiteSpace(connectionString);
    public Task<bool> TestConnectionAsync(string connectionString) => Task.FromResult(Directory.Exists(LocalSourceHelpers.ResolvePath(connectionString)));
    public Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        // An unreachable or unreadable share yields an empty table list instead of an exception.
        try { return Task.FromResult(LocalSourceHelpers.ListLocalTables(LocalSourceHelpers.ResolvePath(connectionString))); }
        catch { return Task.FromResult<IReadOnlyList<TableInfo>>(Array.Empty<TableInfo>()); }
    }
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) => Task.FromResult(LocalSourceHelpers.GetColumnDefinitions());
    /// <summary>
    /// The query runs before the task is created, so a name escaping the root throws directly from
    /// this method.
    /// </summary>
    public Task<System.Data.DataTable> QueryAsync(string connectionString, string sql) => Task.FromResult(LocalSourceHelpers.RunQuery(LocalSourceHelpers.ResolvePath(connectionString), sql, StringTable.Text204()));
    public string? GetSampleQuery(TableInfo? table) => LocalSourceHelpers.BuildSampleQuery(table);
}
