/*
 * Connects the explorer to Azure Blob Storage, treating containers as tables and blobs as rows.
 * Each public method builds its own BlobServiceClient from the connection string, so no client
 * state is shared between calls. QueryAsync understands two text patterns: one lists containers by
 * reusing ListTablesAsync, and the other lists blobs in a named container up to a row limit.
 * Empty, unrecognized or failing queries come back as line-based DataTables instead of exceptions.
 * TestConnectionAsync and ListTablesAsync let exceptions propagate to the caller.
 */
using System.Text.RegularExpressions;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System.Data;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class AzureBlobConnector : IDataSourceConnector
{
    public string Name => StringTable.Text159();

    public bool CanHandle(DataSourceType type, string connectionString) =>
        type == DataSourceType.AzureBlob && !string.IsNullOrWhiteSpace(connectionString);

    private static BlobServiceClient Create(string c) => new(c);

    /// <summary>
    /// A DateTimeOffset is converted to UTC, and a DateTime is returned with its Kind unchanged;
    /// any other value, including null, gives null.
    /// </summary>
    private static DateTime? ToUtc(object? value) => value switch
    {
        DateTimeOffset dto => dto.UtcDateTime,
        DateTime dt => dt,
        _ => null,
    };

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var client = Create(connectionString);
        // Asking for one page with a size hint of one keeps the probe small. Authentication or
        // network errors are thrown from MoveNextAsync, so true means only that the first page
        // could be requested.
        var enumerator = client.GetBlobContainersAsync().AsPages(pageSizeHint: 1).GetAsyncEnumerator();
        try
        {
            while (await enumerator.MoveNextAsync()) { _ = enumerator.Current; break; }
        }
        finally
        {
            if (enumerator is not null) await enumerator.DisposeAsync();
        }
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        var client = Create(connectionString);
        var list = new List<TableInfo>();
        var enumerator = client.GetBlobContainersAsync().GetAsyncEnumerator();
        try
        {
            while (await enumerator.MoveNextAsync())
            {
                var item = enumerator.Current;
                list.Add(new TableInfo
                {
                    Name = item.Name,
                    Schema = StringTable.Text033(),
                    Kind = StringTable.AzureBlobKindBlobContainer()
                });
            }
        }
        finally
        {
            if (enumerator is not null) await enumerator.DisposeAsync();
        }
        // The sort is case-insensitive and ordinal, so "archive" comes before "Logs" whatever the
        // casing.
        return list.OrderBy(static x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The table argument is ignored and every container reports the same three columns. Their
    /// names match the first three keys written for each blob in QueryAsync, so the metadata lines
    /// up with query results.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) =>
        Task.FromResult<IReadOnlyList<ColumnInfo>>([
            new ColumnInfo { Name = StringTable.Text160(), Ordinal = 1, DataType = StringTable.Text055(), IsNullable = false },
            new ColumnInfo { Name = StringTable.Text161(), Ordinal = 2, DataType = StringTable.Text156(), IsNullable = true },
            new ColumnInfo { Name = StringTable.Text167(), Ordinal = 3, DataType = StringTable.Text091(), IsNullable = true }
        ]);

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // Null is treated as empty. Whitespace is trimmed before the semicolons are removed, so
        // "q; " becomes "q", but "q ; " keeps a trailing space.
        var trimmed = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (trimmed.Length == 0)
            return DataTableBuilder.FromLines(new[] { StringTable.EmptySqlBlob(), StringTable.Text106(), StringTable.HintExpectedSqlBlob() });

        // The container pattern is tested first, so a query matching both patterns is run as a
        // container listing.
        if (Regex.IsMatch(trimmed, StringTable.RegexAzureBlobListContainers(), RegexOptions.IgnoreCase))
        {
            IReadOnlyList<TableInfo> tables;
            try { tables = await ListTablesAsync(connectionString); }
            catch (Exception ex) { return DataTableBuilder.FromLines(new[] { StringTable.AzureBlobQueryFailurePrefix() + ex.GetType().Name, ex.Message }); }
            var dt = new DataTable(StringTable.BlobContainersTableName());
            dt.Columns.Add(StringTable.NameKey(), typeof(string));
            foreach (var t in tables)
                dt.Rows.Add(t.Name);
            return dt;
        }

        var match = Regex.Match(trimmed, StringTable.RegexAzureBlobListBlobs(), RegexOptions.IgnoreCase);
        if (!match.Success)
            return DataTableBuilder.FromLines(new[] { StringTable.AzureBlobUnknownQuery(), StringTable.Text106(), StringTable.HintAzureBlobSql() });

        try
        {
            var container = match.Groups[StringTable.NameKey()].Value;
            // The default is 100 rows. A parsed TOP value is clamped, so 0 becomes 1 and 10000
            // becomes 5000; a value too large for int fails TryParse and leaves 100.
            var limit = 100;
            if (match.Groups[StringTable.GroupTop()].Success &&
                int.TryParse(match.Groups[StringTable.GroupTop()].Value, out var parsed))
                limit = Math.Clamp(parsed, 1, 5000);

            var client = Create(connectionString);
            var rows = new List<Dictionary<string, object?>>();
            var enumerator = client.GetBlobContainerClient(container).GetBlobsAsync().GetAsyncEnumerator();
            try
            {
                while (await enumerator.MoveNextAsync())
                {
                    var blob = enumerator.Current;
                    rows.Add(new Dictionary<string, object?>
                    {
                        [StringTable.Text160()] = blob.Name,
                        [StringTable.Text161()] = blob.Properties.ContentLength,
                        [StringTable.Text167()] = ToUtc(blob.Properties.LastModified),
                        [StringTable.ColumnETag()] = blob.Properties.ETag.ToString(),
                        [StringTable.Text173()] = blob.Properties.ContentType,
                        [StringTable.ColumnAccessTier()] = blob.Properties.AccessTier?.ToString()
                    });
                    // The count is checked after each add, so at most limit rows are kept and no
                    // further pages are fetched.
                    if (rows.Count >= limit) break;
                }
            }
            finally
            {
                if (enumerator is not null) await enumerator.DisposeAsync();
            }

            return DataTableBuilder.FromDictionaries(container, rows, 200);
        }
        catch (Exception ex)
        {
            // This catches errors from the client constructor as well as a missing container,
            // returning the exception type name and its message.
            return DataTableBuilder.FromLines(new[] { StringTable.AzureBlobQueryFailurePrefix() + ex.GetType().Name, ex.Message });
        }
    }

    /// <summary>
    /// With no table, a generic sample is returned; otherwise the table name is placed between two
    /// fixed text fragments.
    /// </summary>
    public string GetSampleQuery(TableInfo? table) =>
        table is null ? StringTable.Text106()
                      : StringTable.Text063() + table.Name + StringTable.Text158();
}
