/*
 * Exposes Azure Data Lake file systems to the explorer as tables that all share one fixed
 * four-column shape, and answers query text by matching it against string-table patterns. A query
 * either lists the file systems, reusing ListTablesAsync, or lists paths from one named file
 * system, up to a row limit. Connection strings go straight into DataLakeServiceClient. QueryAsync
 * returns bad input and service errors as small message tables instead of throwing.
 */
using System.Text.RegularExpressions;
using Azure.Storage.Files.DataLake;
using ConnectionStrings;
using App.StringTables;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// Azure Data Lake Storage <see cref="IDataSourceConnector"/>.
/// The connection string is passed to the Data Lake service client as is.
/// </summary>
public sealed class AdlsConnector : IDataSourceConnector
{
    public string Name => StringTable.Text162();

    public bool CanHandle(DataSourceType type, string connectionString) =>
        type == DataSourceType.ADLS && !string.IsNullOrWhiteSpace(connectionString);

    private static DataLakeServiceClient CreateClient(string c) => new DataLakeServiceClient(c);

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        // Fetches at most the first page, with a size hint of 1, and stops, so it checks access
        // cheaply. It returns true even when there are no file systems, and any SDK failure
        // escapes as an exception rather than a false result.
        var client = new DataLakeServiceClient(connectionString);
        await foreach (var _ in client.GetFileSystemsAsync(Azure.Storage.Files.DataLake.Models.FileSystemTraits.None,
                           Azure.Storage.Files.DataLake.Models.FileSystemStates.None).AsPages(pageSizeHint: 1))
        { break; }
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        var client = CreateClient(connectionString);
        var schemas = new List<TableInfo>();
        await foreach (var fileSystem in client.GetFileSystemsAsync())
        {
            schemas.Add(new TableInfo
            {
                Name = fileSystem.Name,
                Schema = StringTable.Text033(),
                Kind = StringTable.Text807(),
            });
        }
        // The case-insensitive ordinal sort makes the order independent of the order the service
        // returns.
        return schemas.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// These column names are the same string-table keys that QueryAsync uses for each row
    /// dictionary, so the declared schema matches the query output.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) =>
        Task.FromResult<IReadOnlyList<ColumnInfo>>(new[]
        {
            new ColumnInfo { Name = StringTable.Text163(), Ordinal = 1, DataType = StringTable.Text055(), IsNullable = false },
            new ColumnInfo { Name = StringTable.Text164(), Ordinal = 2, DataType = StringTable.Text165(), IsNullable = true },
            new ColumnInfo { Name = StringTable.Text166(), Ordinal = 3, DataType = StringTable.Text156(), IsNullable = true },
            new ColumnInfo { Name = StringTable.Text167(), Ordinal = 4, DataType = StringTable.Text091(), IsNullable = true },
        });

    public async Task<System.Data.DataTable> QueryAsync(string connectionString, string sql)
    {
        // Trims whitespace and then every trailing semicolon, so " x;; " becomes "x".
        var q = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (q.Length == 0) return DataTableBuilder.FromLines(new[] { StringTable.Text808(), StringTable.Text168(), StringTable.Text809() });

        // This pattern is tested before the path pattern, so text matching both lists file
        // systems.
        if (Regex.IsMatch(q, StringTable.Text810(), RegexOptions.IgnoreCase))
        {
            IReadOnlyList<TableInfo> tables;
            // Listing failures become a two-line table holding the exception type name and its
            // message.
            try { tables = await ListTablesAsync(connectionString); }
            catch (Exception ex) { return DataTableBuilder.FromLines(new[] { StringTable.Text816() + ex.GetType().Name, ex.Message }); }
            var t0 = new System.Data.DataTable(StringTable.Text811());
            t0.Columns.Add(StringTable.Text812(), typeof(string));
            foreach (var t in tables) t0.Rows.Add(t.Name);
            return t0;
        }

        var m = Regex.Match(q, StringTable.Text813(), RegexOptions.IgnoreCase);
        if (!m.Success) return DataTableBuilder.FromLines(new[] { StringTable.Text649(), StringTable.Text168(), StringTable.Text814() });

        var fs = m.Groups[StringTable.Text815()].Value;
        // The limit defaults to 100 and is clamped to 1..5000, so 0 becomes 1 and 9000 becomes
        // 5000. If the digits overflow int, TryParse fails and 100 stays.
        int top = 100;
        if (m.Groups[StringTable.Text624()].Success && int.TryParse(m.Groups[StringTable.Text624()].Value, out var n))
            top = Math.Clamp(n, 1, 5_000);

        try
        {
            var svc = CreateClient(connectionString);
            var fileSystem = svc.GetFileSystemClient(fs);

            var rows = new List<Dictionary<string, object?>>();
            await foreach (var path in fileSystem.GetPathsAsync())
            {
                rows.Add(new Dictionary<string, object?>
                {
                    [StringTable.Text163()] = path.Name,
                    [StringTable.Text164()] = path.IsDirectory,
                    [StringTable.Text166()] = path.ContentLength,
                    [StringTable.Text167()] = ToDateTime(path.LastModified),
                });
                // Breaking here ends the enumeration once top rows are collected, so no later
                // pages are requested.
                if (rows.Count >= top) break;
            }
            return DataTableBuilder.FromDictionaries(fs, rows, 200);
        }
        catch (Exception ex) { return DataTableBuilder.FromLines(new[] { StringTable.Text816() + ex.GetType().Name, ex.Message }); }
    }

    public string? GetSampleQuery(TableInfo? table) =>
        table is null ? StringTable.Text168() : StringTable.Text063() + table.Name + StringTable.Text158();

    /// <summary>
    /// Takes object so any timestamp shape can be passed. A DateTimeOffset is converted to its UTC
    /// DateTime, and any other type gives null.
    /// </summary>
    private static System.DateTime? ToDateTime(object? v) => v switch
    {
        System.DateTimeOffset o => o.UtcDateTime,
        System.DateTime d => d,
        _ => null,
    };
}
