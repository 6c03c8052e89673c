/*
 * Implements a data-source connector for Cassandra on top of the DataStax driver. Every operation
 * parses the connection string into a fresh cluster through Build, connects, and disposes the
 * cluster when done. Table and column listings read the driver's schema metadata rather than
 * issuing queries. Free-form queries are not executed; they return a fixed message table instead.
 */
using System.Data;
using App.StringTables;
using Cassandra;
using ConnectionStrings;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>Apache Cassandra via DataStax C# driver.</summary>
public sealed class CassandraConnector : IDataSourceConnector
{
    public string Name => "Cassandra Connector";

    public bool CanHandle(DataSourceType type, string connectionString) =>
        type == DataSourceType.Cassandra && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Builds an unconnected cluster plus the optional keyspace setting; callers own the cluster
    /// and must dispose it.
    /// </summary>
    private static (ICluster cluster, string? keyspace) Build(string c)
    {
        var o = ConfigReader.ParseSettings(c);
        var host = ConfigReader.GetFirstValue(o, "Host", "Server") ?? "127.0.0.1";
        var port = ConfigReader.GetIntValue(o, 9042, "Port");
        // The user name is taken from the first of several string-table keys that has a value.
        var user = ConfigReader.GetFirstValue(o, StringTable.Text038(), StringTable.Text039(), StringTable.Text040(), StringTable.Text041());
        var pass = ConfigReader.GetFirstValue(o, StringTable.Text042());
        var ks = ConfigReader.GetFirstValue(o, "KeyspaceName");
        var builder = Cluster.Builder().AddContactPoint(host).WithPort(port);
        // Credentials are attached only when a user name is present, and a missing password is
        // sent as an empty string.
        if (!string.IsNullOrWhiteSpace(user))
            builder = builder.WithCredentials(user, pass ?? "");
        return (builder.Build(), ks);
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var (cluster, _) = Build(connectionString);
        // Unlike the listing methods, connection failures propagate to the caller instead of being
        // turned into a result.
        using (cluster) { await cluster.ConnectAsync(); return true; }
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        // Any failure, including a bad connection string, yields an empty list.
        try
        {
            var (cluster, _) = Build(connectionString);
            using (cluster)
            {
                await cluster.ConnectAsync();
                var meta = cluster.Metadata;
                var list = new List<TableInfo>();
                // Keyspaces and their tables are both sorted case-insensitively, so the output
                // order is stable across calls.
                foreach (var ks in meta.GetKeyspaces().OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                {
                    var kmeta = meta.GetKeyspace(ks);
                    if (kmeta is null) continue;
                    foreach (var t in kmeta.GetTablesNames().OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                        list.Add(new TableInfo { Schema = ks, Name = t, Kind = "table" });
                }
                return list;
            }
        }
        catch { return Array.Empty<TableInfo>(); }
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            var (cluster, _) = Build(connectionString);
            using (cluster)
            {
                // Connects straight into the table's keyspace, so a missing keyspace lands in the
                // catch and returns an empty list.
                await cluster.ConnectAsync(table.Schema);
                var meta = cluster.Metadata.GetKeyspace(table.Schema)?.GetTableMetadata(table.Name);
                if (meta is null) return Array.Empty<ColumnInfo>();
                var cols = new List<ColumnInfo>();
                int p = 1;
                // Ordinals follow alphabetical name order, not declaration order; for columns b
                // and A, A gets 1 and b gets 2.
                foreach (var c in meta.TableColumns.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                    cols.Add(new ColumnInfo { Name = c.Name, Ordinal = p++, DataType = c.TypeCode.ToString(), IsNullable = true });
                return cols;
            }
        }
        catch { return Array.Empty<ColumnInfo>(); }
    }

    /// <summary>
    /// Never contacts the server; it returns a table holding two fixed message lines.
    /// </summary>
    public Task<DataTable> QueryAsync(string connectionString, string sql) =>
        Task.FromResult(DataTableBuilder.FromLines(new[] { "Cassandra uses CQL, not SQL", "Cassandra 查询不支持 SQL（使用 CQL）" }));

    /// <summary>
    /// A null table gives a placeholder query; otherwise the schema and table names are inserted
    /// unquoted, capped at 100 rows.
    /// </summary>
    public string GetSampleQuery(TableInfo table) =>
        table is null ? "SELECT id, name FROM my_keyspace.my_table LIMIT 100" :
        $"SELECT * FROM {table.Schema}.{table.Name} LIMIT 100";
}
