/*
 * Presents an S3-compatible object store as a data source, with buckets as tables and objects as
 * rows. Every public call builds its own client from the connection string through Create and
 * disposes it afterwards. QueryAsync reads a small command language: a bucket-listing command, or
 * "objects <bucket> [prefix p] [limit n]", which pages through ListObjectsV2 until the limit is
 * met. Listing failures give an empty list, query failures give a one-row error table, and
 * TestConnectionAsync lets exceptions escape.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using App.StringTables;
using ConnectionStrings;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class S3Connector : IDataSourceConnector
{
    public string Name => "S3 / MinIO";

    public bool CanHandle(DataSourceType type, string connectionString) =>
        type == DataSourceType.S3 && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Any setting that is absent falls back to its default here, so missing keys give empty
    /// credentials rather than an exception. ForcePathStyle puts the bucket name in the URL path
    /// instead of the host name, which endpoints without per-bucket DNS names need.
    /// </summary>
    private static AmazonS3Client Create(string c)
    {
        var d = ConfigReader.ParseSettings(c);

        var endpoint = ConfigReader.GetFirstValue(d, "serviceUrl", "endpoint") ?? "http://localhost:9000";
        var region = ConfigReader.GetFirstValue(d, "region") ?? "us-east-1";
        var ak = ConfigReader.GetFirstValue(d, "accessKeyId") ?? "";
        var sk = ConfigReader.GetFirstValue(d, "secretAccessKey") ?? "";

        var cfg = new AmazonS3Config
        {
            RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            ServiceURL = endpoint,
            ForcePathStyle = true,
        };

        return new AmazonS3Client(new BasicAWSCredentials(ak, sk), cfg);
    }

    /// <summary>
    /// Returns true or throws; it never returns false, so callers must catch to detect a failed
    /// connection.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        using var client = Create(connectionString);
        await client.ListBucketsAsync();
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            using var client = Create(connectionString);
            var resp = await client.ListBucketsAsync();

            // A null bucket list becomes empty, and names are sorted case-insensitively so the
            // order stays stable across servers.
            return (resp.Buckets ?? [])
                .OrderBy(b => b.BucketName, StringComparer.OrdinalIgnoreCase)
                .Select(b => new TableInfo { Name = b.BucketName, Schema = StringTable.Text033(), Kind = "bucket" })
                .ToList();
        }
        catch
        {
            // Every failure, including an unparsable connection string, ends here, so the bucket
            // command in QueryAsync shows an empty table instead of an error.
            return Array.Empty<TableInfo>();
        }
    }

    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        // The same fixed schema is returned for any bucket, and the table argument is ignored;
        // QueryAsync also fills an etag column that is not listed here.
        return Task.FromResult<IReadOnlyList<ColumnInfo>>(new[]
        {
            new ColumnInfo { Name = "key", Ordinal = 1, DataType = "string", IsNullable = false },
            new ColumnInfo { Name = "size", Ordinal = 2, DataType = "int64", IsNullable = true },
            new ColumnInfo { Name = "last_modified_utc", Ordinal = 3, DataType = "datetime", IsNullable = true },
        });
    }

    public async Task<System.Data.DataTable> QueryAsync(string connectionString, string sql)
    {
        var q = (sql ?? StringTable.Text033()).Trim().TrimEnd(';');
        if (q.Length == 0)
            return DataTableBuilder.FromLines(new[] { "INFO: Enter a bucket name or 'list buckets' and Run.", StringTable.Text098(), "Examples:", "objects <bucket_name>" });

        // Matches "bucket", "buckets", "s3 bucket" or "s3 buckets" in any case, with nothing else
        // on the line.
        if (Regex.IsMatch(q, @"^(S3\s+)?Buckets?$", RegexOptions.IgnoreCase))
        {
            var tables = await ListTablesAsync(connectionString);
            var dt = new System.Data.DataTable("Buckets");
            dt.Columns.Add("bucket", typeof(string));
            foreach (var t in tables) dt.Rows.Add(t.Name);
            return dt;
        }

        var m = Regex.Match(q, @"^objects\s+(?<bucket>[^\s]+)(?:\s+prefix\s+(?<prefix>[^\s]+))?(?:\s+limit\s+(?<limit>\d+))?$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var name = m.Groups["bucket"].Value;
            var count = 100;
            // Limits are clamped to 1..5000, so "objects logs limit 9999" is rewritten to "objects
            // logs limit 5000", and "limit 0" becomes "limit 1".
            if (m.Groups["limit"].Success && int.TryParse(m.Groups["limit"].Value, out var l)) count = Math.Clamp(l, 1, 5000);
            q = $"objects {name}{(m.Groups["prefix"].Success ? " prefix " + m.Groups["prefix"].Value : "")} limit {count}";
        }

        // Parses the command again, whether it was rewritten or not, and anything that still does
        // not match falls through to the usage warning.
        var parsed = Regex.Match(q, @"^objects\s+(?<bucket>[^\s]+)(?:\s+(?:prefix)\s+(?<prefix>[^\s]+))?(?:\s+limit\s+(?<limit>\d+))?$", RegexOptions.IgnoreCase);
        if (!parsed.Success)
            return DataTableBuilder.FromLines(new[] { "WARNING: Use: objects <bucket> [prefix <prefix>] [limit <n>]", StringTable.Text098(), "Example:", "objects my-bucket prefix data/ limit 100" });

        var bucket = parsed.Groups["bucket"].Value;
        var prefix = parsed.Groups["prefix"].Success ? parsed.Groups["prefix"].Value : null;
        var limit = 100;
        if (parsed.Groups["limit"].Success && int.TryParse(parsed.Groups["limit"].Value, out var n)) limit = Math.Clamp(n, 1, 5000);

        try
        {
            using var client = Create(connectionString);
            var items = new List<Dictionary<string, object?>>();
            string? continuation = null;

            do
            {
                var req = new ListObjectsV2Request
                {
                    BucketName = bucket,
                    Prefix = prefix,
                    ContinuationToken = continuation,
                    MaxKeys = Math.Min(1000, limit - items.Count),
                };

                var resp = await client.ListObjectsV2Async(req);
                foreach (var obj in resp.S3Objects ?? [])
                {
                    items.Add(new Dictionary<string, object?>
                    {
                        ["key"] = obj.Key,
                        ["size"] = obj.Size,
                        ["last_modified_utc"] = obj.LastModified?.ToUniversalTime(),
                        ["etag"] = obj.ETag,
                    });

                    // This exits only the inner loop; the outer loop's condition then sees the
                    // limit reached and stops paging.
                    if (items.Count >= limit) break;
                }

                // IsTruncated is nullable, so a null value is treated like false and paging ends.
                if (resp.IsTruncated != true)
                    break;

                continuation = resp.NextContinuationToken;
                // A blank token would restart the listing from the beginning, so paging stops here
                // instead.
                if (string.IsNullOrWhiteSpace(continuation))
                    break;
            } while (items.Count < limit);

            return DataTableBuilder.FromDictionaries(bucket, items, 200);
        }
        catch (Exception ex)
        {
            // The exception type name and its message become the two rows of the result.
            return DataTableBuilder.FromLines(new[] { "ERROR: " + ex.GetType().Name, ex.Message });
        }
    }

    public string GetSampleQuery(TableInfo? table)
    {
        // A null table gives a generic text; otherwise the result is an objects command that the
        // parser in QueryAsync accepts.
        return table is null ? StringTable.Text098() : $"objects {table.Name} limit 100";
    }
}
