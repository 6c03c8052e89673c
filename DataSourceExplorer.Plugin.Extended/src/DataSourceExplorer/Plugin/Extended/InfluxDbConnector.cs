/*
 * Connects the explorer to InfluxDB by parsing connection settings into a URL, a token and an org,
 * then creating and disposing an InfluxDBClient inside each call that talks to the server.
 * ListTablesAsync returns buckets, or the measurements of each bucket when an org is set, and
 * ListColumnsAsync builds a column list from a measurement's field and tag keys. QueryAsync
 * accepts raw Flux or a small db.status / db.fields / db.query command syntax. It answers the
 * first two from ListTablesAsync and rewrites db.query into Flux. Errors in listing and querying
 * are caught and become fallback lists or one-column message tables instead of exceptions.
 */
using System.Data;
using System.Text.RegularExpressions;
using ConnectionStrings;
using DataSourceExplorer.Contracts;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Core.Flux.Domain;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// No instance state is kept, so one instance can serve any connection string; every method parses
/// its settings again.
/// </summary>
public sealed class InfluxDbConnector : IDataSourceConnector
{
    public string Name => nameof(InfluxDbConnector);

    /// <summary>
    /// Checks only the source type and that the string is not blank; the settings themselves are
    /// not parsed here.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString) => type == DataSourceType.InfluxDb && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Passes 8086 to the URL builder; a missing Token or Org becomes an empty string, and callers
    /// treat blank values as absent.
    /// </summary>
    private static (string Url, string Token, string Org) ParseConnection(string connectionString)
    {
        var kv = ConfigReader.ParseSettings(connectionString);
        var url = ConfigReader.BuildBaseUrl(kv, 8086);
        var token = ConfigReader.GetFirstValue(kv, new[] { "Token" }) ?? string.Empty;
        var org = ConfigReader.GetFirstValue(kv, new[] { "Org" }) ?? string.Empty;
        return (url, token, org);
    }

    /// <summary>
    /// Backslashes are escaped before quotes. For example, a"b yields a\"b. With the opposite
    /// order, the added backslash would be doubled to a\\"b and the Flux string would end early.
    /// Null yields an empty string.
    /// </summary>
    private static string EscapeFluxString(string? value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Reads up to limit rows of one measurement from the last 365 days. The limit is clamped to
    /// 1..5000, so 0 becomes 1 and 9000 becomes 5000.
    /// </summary>
    private static string BuildMeasurementCsvQuery(string bucket, string measurement, int limit)
    {
        var safeBucket = EscapeFluxString(bucket);
        var safeMeasurement = EscapeFluxString(measurement);
        limit = Math.Clamp(limit, 1, 5000);
        return "from(bucket: \"" + safeBucket + "\")\n" +
               "  |> range(start: -365d)\n" +
               "  |> filter(fn: (r) => r._measurement == \"" + safeMeasurement + "\")\n" +
               "  |> limit(n: " + limit + ")";
    }

    /// <summary>
    /// Reads the whole bucket over the last 30 days and sorts by _time descending before the limit,
    /// so the newest points are taken first.
    /// </summary>
    private static string BuildBucketPointsQuery(string bucket, int limit)
    {
        var safeBucket = EscapeFluxString(bucket);
        limit = Math.Clamp(limit, 1, 5000);
        return "from(bucket: \"" + safeBucket + "\")\n" +
               "  |> range(start: -30d)\n" +
               "  |> sort(columns: [\"_time\"], desc: true)\n" +
               "  |> limit(n: " + limit + ")";
    }

    /// <summary>
    /// Collects one column from every record of every returned table; null values and values that
    /// convert to blank strings are skipped.
    /// </summary>
    private static async Task<List<string>> GetDistinctValues(IQueryApi queryApi, string fluxQuery, string org, string column = "_value")
    {
        var results = new List<string>();
        var tables = await queryApi.QueryAsync(fluxQuery, org);
        foreach (var table in tables)
            foreach (var record in table.Records)
                if (record.Values.TryGetValue(column, out var raw) && raw is not null)
                {
                    var s = Convert.ToString(raw);
                    if (!string.IsNullOrWhiteSpace(s))
                        results.Add(s);
                }
        // Values are de-duplicated ordinally, since InfluxDB names are case-sensitive, and sorted
        // ignoring case.
        return results.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Fallback schema for when there is no token or org, no measurement is selected, or the schema
    /// lookup throws; a new array is built on each call.
    /// </summary>
    private static IReadOnlyList<ColumnInfo> DefaultColumns() => new[]
    {
        new ColumnInfo{ Name="SourceValue", Ordinal=1, DataType="string", IsNullable=true },
        new ColumnInfo{ Name="FieldName", Ordinal=2, DataType="string", IsNullable=true },
        new ColumnInfo{ Name="Measurement", Ordinal=3, DataType="string", IsNullable=true },
        new ColumnInfo{ Name="_value", Ordinal=4, DataType="object", IsNullable=true },
        new ColumnInfo{ Name="Time", Ordinal=5, DataType="string", IsNullable=true },
        new ColumnInfo{ Name="Tags", Ordinal=6, DataType="rows", IsNullable=true }
    };

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var (url, token, org) = ParseConnection(connectionString);
        // A blank token gives a client without credentials. Only the PingAsync result is returned,
        // so this tests reachability rather than query rights.
        using var client = string.IsNullOrWhiteSpace(token) ? new InfluxDBClient(url) : new InfluxDBClient(url, token);
        return await client.PingAsync();
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            var (url, token, org) = ParseConnection(connectionString);
            // Without a token no buckets are requested, and a single placeholder entry named
            // _all_buckets stands in for them.
            if (string.IsNullOrWhiteSpace(token)) return new[] { new TableInfo { Name = "_all_buckets", Schema = "", Kind = "Bucket" } };
            using var client = new InfluxDBClient(url, token);
            var buckets = (await client.GetBucketsApi().FindBucketsAsync())
                .Where(b => !string.IsNullOrWhiteSpace(b.Name))
                .Select(b => b.Name)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Measurement lookup needs an org, so without one only Bucket entries come back,
            // sorted ignoring case.
            if (string.IsNullOrWhiteSpace(org)) return buckets.Select(b => new TableInfo { Name = b, Schema = "", Kind = "Bucket" }).ToList();

            var queryApi = client.GetQueryApi();
            var tables = new List<TableInfo>();
            foreach (var bucket in buckets)
            {
                // Runs one schema.measurements query per bucket. For example, bucket A with
                // measurements cpu and mem plus an empty bucket B give cpu and mem with Schema A
                // as Measurement entries, and B as a Bucket entry.
                var flux = $"import \"influxdata/influxdb/schema\"\nschema.measurements(bucket: \"{EscapeFluxString(bucket)}\")";
                // A failure for one bucket only turns that bucket into a Bucket entry. The outer
                // catch returns an empty list when parsing, bucket listing or client creation
                // throws.
                try
                {
                    var measurements = await GetDistinctValues(queryApi, flux, org, "_value");
                    if (measurements.Count == 0) tables.Add(new TableInfo { Name = bucket, Schema = "", Kind = "Bucket" });
                    else foreach (var m in measurements) tables.Add(new TableInfo { Name = m, Schema = bucket, Kind = "Measurement" });
                }
                catch { tables.Add(new TableInfo { Name = bucket, Schema = "", Kind = "Bucket" }); }
            }
            return tables;
        }
        catch { return Array.Empty<TableInfo>(); }
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            var (url, token, org) = ParseConnection(connectionString);
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(org)) return DefaultColumns();
            // A measurement entry carries its bucket in Schema. A bare bucket entry has an empty
            // Schema, which leaves measurement null and leads to the default columns.
            var bucket = string.IsNullOrWhiteSpace(table.Schema) ? table.Name : table.Schema;
            var measurement = string.IsNullOrWhiteSpace(table.Schema) ? null : table.Name;
            if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(measurement)) return DefaultColumns();

            using var client = new InfluxDBClient(url, token);
            var queryApi = client.GetQueryApi();

            var fieldsFlux = "import \"influxdata/influxdb/schema\"\nschema.measurementFieldKeys(bucket: \"" + EscapeFluxString(bucket) + "\", measurement: \"" + EscapeFluxString(measurement) + "\")";
            var tagsFlux = "import \"influxdata/influxdb/schema\"\nschema.measurementTagKeys(bucket: \"" + EscapeFluxString(bucket) + "\", measurement: \"" + EscapeFluxString(measurement) + "\")";
            // Field keys and tag keys come from two separate schema queries; each list arrives
            // de-duplicated and sorted by GetDistinctValues.
            var fields = await GetDistinctValues(queryApi, fieldsFlux, org, "_value");
            var tags = await GetDistinctValues(queryApi, tagsFlux, org, "_value");

            var columns = new List<ColumnInfo>
            {
                new ColumnInfo{ Name="SourceValue", Ordinal=1, DataType="string", IsNullable=true },
                new ColumnInfo{ Name="FieldName", Ordinal=2, DataType="string", IsNullable=true }
            };
            // Fields take ordinals from 3 upward and tags continue the sequence. For example,
            // fields temp and hum with tag host give hum=3, temp=4, host=5, because the lists are
            // sorted ignoring case.
            var ordinal = columns.Count + 1;
            // A field whose name matches one of the four reserved names, ignoring case, is left
            // out so it cannot duplicate them.
            foreach (var field in fields.Where(f => !string.Equals(f, "FieldName", StringComparison.OrdinalIgnoreCase) && !string.Equals(f, "Measurement", StringComparison.OrdinalIgnoreCase) && !string.Equals(f, "_value", StringComparison.OrdinalIgnoreCase) && !string.Equals(f, "SourceValue", StringComparison.OrdinalIgnoreCase)))
                columns.Add(new ColumnInfo { Name = field, Ordinal = ordinal++, DataType = "object", IsNullable = true });
            // A tag is added only when no column of that name exists yet, so a tag that shares a
            // name with a field keeps the field's entry and its "object" type.
            foreach (var tag in tags.Where(t => !columns.Any(c => c.Name.Equals(t, StringComparison.OrdinalIgnoreCase))))
                columns.Add(new ColumnInfo { Name = tag, Ordinal = ordinal++, DataType = "string", IsNullable = true });

            return columns;
        }
        catch { return DefaultColumns(); }
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // Whitespace and trailing semicolons are removed first, so "db.status();" still matches
        // the anchored, case-insensitive patterns below.
        var query = (sql ?? string.Empty).Trim().TrimEnd(';');
        // An empty query returns help lines listing the supported commands without contacting the
        // server.
        if (query.Length == 0) return DataTableBuilder.FromLines(new[] { "Empty Flux query.", "db.status()", "db.fields(\"<bucket>\")", "db.query(\"<bucket>\", \"<measurement>\", 25)", "db.query(\"<bucket>\", 25)" });

        // Each listed entry is reduced to its bucket (Schema for measurements, Name for buckets)
        // and added once, ignoring case. A bucket with three measurements therefore gives one row.
        if (Regex.IsMatch(query, @"^db\.status\s*\(\s*\)$", RegexOptions.IgnoreCase))
        {
            var tables = await ListTablesAsync(connectionString);
            var result = new DataTable("InfluxDbTables");
            result.Columns.Add("Source", typeof(string));
            foreach (var source in tables.Where(t => string.Equals(t.Kind, "Bucket", StringComparison.OrdinalIgnoreCase) || string.Equals(t.Kind, "Measurement", StringComparison.OrdinalIgnoreCase)))
            {
                var value = string.IsNullOrWhiteSpace(source.Schema) ? source.Name : source.Schema;
                if (!result.Rows.Cast<DataRow>().Any(r => string.Equals(Convert.ToString(r["Source"]), value, StringComparison.OrdinalIgnoreCase)))
                    result.Rows.Add(value);
            }
            return result;
        }

        var fieldsMatch = Regex.Match(query, @"^db\.fields\s*\(\s*""(?<Source>.+?)""\s*\)$", RegexOptions.IgnoreCase);
        if (fieldsMatch.Success)
        {
            var bucket = fieldsMatch.Groups["Source"].Value;
            var tables = await ListTablesAsync(connectionString);
            var result = new DataTable("InfluxDbFields");
            result.Columns.Add("Source", typeof(string));
            result.Columns.Add("Field", typeof(string));
            // Selects Measurement entries whose Schema equals the bucket, ignoring case, so the
            // Field column holds measurement names. Without a token and org, ListTablesAsync
            // yields no such entries and the not-found message is returned.
            foreach (var field in tables.Where(t => string.Equals(t.Kind, "Measurement", StringComparison.OrdinalIgnoreCase) && string.Equals(t.Schema, bucket, StringComparison.OrdinalIgnoreCase)))
                result.Rows.Add(bucket, field.Name);
            if (result.Rows.Count == 0) return DataTableBuilder.FromLines(new[] { "No fields found for bucket '" + bucket + "'." });
            return result;
        }

        // The two-string form must be tried first. The one-string pattern below would also match
        // db.query("a", "b", 5), capturing a", "b as the bucket.
        var measurementQueryMatch = Regex.Match(query, @"^db\.query\s*\(\s*""(?<Source>.+?)""\s*,\s*""(?<Field>.+?)""(?:\s*,\s*(?<Limit>\d+))?\s*\)$", RegexOptions.IgnoreCase);
        if (measurementQueryMatch.Success)
        {
            var bucket = measurementQueryMatch.Groups["Source"].Value;
            var measurement = measurementQueryMatch.Groups["Field"].Value;
            // The default is 25. Digits too long for int fail TryParse and keep 25, while a parsed
            // value is clamped, so 0 becomes 1.
            var limit = 25;
            if (measurementQueryMatch.Groups["Limit"].Success && int.TryParse(measurementQueryMatch.Groups["Limit"].Value, out var parsedLimit))
                limit = Math.Clamp(parsedLimit, 1, 5000);
            query = BuildMeasurementCsvQuery(bucket, measurement, limit);
        }
        else
        {
            var bucketPointsMatch = Regex.Match(query, @"^db\.query\s*\(\s*""(?<Source>.+?)""(?:\s*,\s*(?<Limit>\d+))?\s*\)$", RegexOptions.IgnoreCase);
            if (bucketPointsMatch.Success)
            {
                var bucket = bucketPointsMatch.Groups["Source"].Value;
                var limit = 25;
                if (bucketPointsMatch.Groups["Limit"].Success && int.TryParse(bucketPointsMatch.Groups["Limit"].Value, out var parsedLimit))
                    limit = Math.Clamp(parsedLimit, 1, 5000);
                query = BuildBucketPointsQuery(bucket, limit);
            }
        }

        // Text that matched no command reaches this point unchanged and is sent as raw Flux.
        try
        {
            var (url, token, org) = ParseConnection(connectionString);
            // Queries need both token and org; when either is missing, a message table is returned
            // instead of throwing.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(org)) return DataTableBuilder.FromLines(new[] { "Missing Org:<orgName>." });
            using var client = new InfluxDBClient(url, token);
            var queryApi = client.GetQueryApi();
            var tables = await queryApi.QueryAsync(query, org);
            var records = new List<Dictionary<string, object?>>(128);
            foreach (var table in tables)
                foreach (var record in table.Records)
                {
                    // Each record is copied into a case-insensitive dictionary, so keys that
                    // differ only by case keep the last value written. Rows from all Flux tables
                    // are merged into one list.
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in record.Values) row[kvp.Key] = kvp.Value;
                    records.Add(row);
                }
            return DataTableBuilder.FromDictionaries("InfluxDbResults", records, 200);
        }
        catch (Exception ex) { return DataTableBuilder.FromLines(new[] { "Error: " + ex.GetType().Name, ex.Message }); }
    }

    /// <summary>
    /// Suggests raw Flux for a Measurement entry that has a bucket, db.fields for any other entry
    /// including bare buckets, and db.status() when nothing is selected.
    /// </summary>
    public string GetSampleQuery(TableInfo? table)
    {
        if (table is null) return "db.status()";
        if (!string.IsNullOrWhiteSpace(table.Schema) && string.Equals(table.Kind, "Measurement", StringComparison.OrdinalIgnoreCase))
            return $"from(bucket: \"{table.Schema}\") |> range(start: -365d) |> filter(fn: (r) => r._measurement == \"{table.Name}\")";
        return "db.fields(\"" + table.Name + "\")";
    }
}
