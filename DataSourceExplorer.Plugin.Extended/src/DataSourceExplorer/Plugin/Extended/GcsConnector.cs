/*
 * Lists a project's buckets as tables and a bucket's objects as rows, using the Google Cloud
 * Storage client library. Every operation parses the connection string and builds a fresh
 * StorageClient through CreateClient, which also returns the project id. QueryAsync accepts only
 * SHOW TABLES or SELECT * FROM gcs.<bucket> with an optional LIMIT. Its object metadata uses the
 * column names that ListColumnsAsync reports. Other input and client errors come back as message
 * tables.
 */
using System.Data;
using System.Text.RegularExpressions;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer;
using global::Google.Apis.Auth.OAuth2;
using global::Google.Cloud.Storage.V1;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class GcsConnector : IDataSourceConnector
{
    public string Name => "Google Cloud Storage";

    public bool CanHandle(DataSourceType type, string connectionString)
        => type == DataSourceType.Gcs && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Uses the credentials file only when its setting is non-blank and the file exists; otherwise
    /// StorageClient.Create() uses application default credentials. The project id comes back null
    /// when its setting is absent.
    /// </summary>
    private static StorageClient CreateClient(string connectionString, out string? projectId)
    {
        var settings = ConfigReader.ParseSettings(connectionString);
        projectId = ConfigReader.GetFirstValue(settings, [StringTable.Text170()]);
        var credentialsPath = ConfigReader.GetFirstValue(settings, [StringTable.Text171()]);
        if (!string.IsNullOrWhiteSpace(credentialsPath) && File.Exists(credentialsPath))
        {
            var credential = GoogleCredential.FromFile(credentialsPath);
            return StorageClient.Create(credential);
        }

        return StorageClient.Create();
    }

    /// <summary>
    /// Throws when there is no project id. Otherwise it stops at the first bucket, so a project
    /// with no buckets also returns true, and client failures surface as exceptions.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var client = CreateClient(connectionString, out var projectId);
        if (string.IsNullOrWhiteSpace(projectId))
        {
            throw new InvalidOperationException("GCS connection requires ProjectId.");
        }

        await foreach (var _ in client.ListBucketsAsync(projectId))
        {
            return true;
        }

        return true;
    }

    /// <summary>
    /// Without a project id, a single placeholder entry is returned. Any failure while creating the
    /// client or listing buckets gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            var client = CreateClient(connectionString, out var projectId);
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return [new TableInfo { Name = "gs://[bucket]", Schema = "project", Kind = "gcs_bucket" }];
            }

            var buckets = new List<TableInfo>();
            await foreach (var bucket in client.ListBucketsAsync(projectId))
            {
                buckets.Add(new TableInfo { Name = bucket.Name, Schema = "project", Kind = StringTable.Text144() });
            }

            return buckets
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// The same five columns are reported for every bucket, matching the dictionary keys built in
    /// QueryAsync.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        return Task.FromResult<IReadOnlyList<ColumnInfo>>([
            new ColumnInfo { Name = "name", Ordinal = 1, DataType = "text", IsNullable = false },
            new ColumnInfo { Name = "size", Ordinal = 2, DataType = "bigint", IsNullable = true },
            new ColumnInfo { Name = "updated", Ordinal = 3, DataType = "timestamp", IsNullable = true },
            new ColumnInfo { Name = "content_type", Ordinal = 4, DataType = "text", IsNullable = true },
            new ColumnInfo { Name = "storage_class", Ordinal = 5, DataType = "text", IsNullable = true }
        ]);
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var trimmed = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (trimmed.Length == 0)
        {
            return DataTableBuilder.FromLines(["SQL is required.", "SELECT * FROM gcs.[bucket] LIMIT 100;", "Use SELECT * FROM gcs.<bucket> [LIMIT n]."]);
        }

        if (Regex.IsMatch(trimmed, @"^show\s+tables$", RegexOptions.IgnoreCase))
        {
            var tables = await ListTablesAsync(connectionString);
            var result = new DataTable("tables");
            result.Columns.Add("bucket", typeof(string));
            foreach (var table in tables)
            {
                result.Rows.Add(table.Name);
            }

            return result;
        }

        // An optional be_ prefix before gcs is accepted, and the bucket name runs up to the first
        // whitespace or semicolon.
        var userMatch = Regex.Match(trimmed, @"^select\s+\*\s+from\s+(?:be_)?gcs\.(?<bucket>[^;\s]+)(?:\s+limit\s+(?<lim>\d+))?$", RegexOptions.IgnoreCase);
        if (!userMatch.Success)
        {
            return DataTableBuilder.FromLines(["sql_not_supported", "SELECT * FROM gcs.[bucket] LIMIT 100;", "Use SELECT * FROM gcs.<bucket> [LIMIT n]."]);
        }

        var bucket = userMatch.Groups["bucket"].Value;
        // The limit defaults to 100 and is clamped to 1..5000. LIMIT 0 becomes 1, LIMIT 9999
        // becomes 5000, and digits too large for an int leave it at 100.
        var limit = 100;
        if (userMatch.Groups["lim"].Success && int.TryParse(userMatch.Groups["lim"].Value, out var parsedLimit))
        {
            limit = Math.Clamp(parsedLimit, 1, 5000);
        }

        try
        {
            // Listing objects needs only the bucket name, so the project id is discarded here.
            var client = CreateClient(connectionString, out _);
            var rows = new List<IDictionary<string, object?>>();
            foreach (var obj in client.ListObjects(bucket))
            {
                rows.Add(new Dictionary<string, object?>
                {
                    ["name"] = obj.Name,
                    ["size"] = obj.Size,
                    ["updated"] = obj.UpdatedDateTimeOffset,
                    ["content_type"] = obj.ContentType,
                    ["storage_class"] = obj.StorageClass
                });
                // Enumeration stops as soon as the limit is reached rather than walking the whole
                // bucket.
                if (rows.Count >= limit)
                {
                    break;
                }
            }

            return DataTableBuilder.FromDictionaries(bucket, rows, 200);
        }
        catch (Exception ex)
        {
            // Any exception is returned as a table holding its type name and message instead of
            // being thrown.
            return DataTableBuilder.FromLines(["error: " + ex.GetType().Name, ex.Message]);
        }
    }

    /// <summary>
    /// The table name is inserted without quoting, matching the unquoted bucket form that
    /// QueryAsync parses.
    /// </summary>
    public string? GetSampleQuery(TableInfo? table)
        => table is null ? "SELECT * FROM gcs.[bucket] LIMIT 100;" : $"SELECT * FROM gcs.{table.Name} LIMIT 100;";
}
