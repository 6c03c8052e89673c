/*
 * Connects to a Couchbase cluster, lists its buckets, scopes and collections, infers column shapes
 * and runs statements. Each public call parses the connection string again and builds its own HTTP
 * client, so no state is shared between calls and they can run in any order. Parse turns settings
 * into SDK connection arguments, and ParseForSdk adds the management and query base URLs that the
 * HTTP calls use. Collection listing feeds ListTablesAsync; RunQueryableAsync feeds
 * ListColumnsAsync and QueryAsync. QueryAsync returns failures as rows of a DataTable instead of
 * throwing.
 */
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.StringTables;
using ConnectionStrings;
using Couchbase;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// Couchbase connector. Connection tests use the Couchbase .NET SDK; buckets,
/// scopes and collections are read from the cluster's REST management service,
/// and statements are sent to its HTTP query service.
/// </summary>
public sealed class CouchbaseConnector : IDataSourceConnector
{
    public string Name => StringTable.Text133();

    /// <summary>
    /// Only the type and a non-blank string are checked; the string's content is not validated
    /// until a later call parses it.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
        => type == DataSourceType.Couchbase && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Gives the SDK cluster URL, the credentials and the optional bucket. If the server setting
    /// starts with either of two recognised prefixes, it is used unchanged as the cluster URL.
    /// Otherwise the first prefix is put before the host setting, which itself has a default. For
    /// example, with no server setting and host "db1", the URL is that prefix followed by "db1".
    /// User and password fall back to defaults from the string table; the bucket stays null when
    /// absent.
    /// </summary>
    private static (string ClusterUrl, string User, string Password, string? Bucket) Parse(string csb)
    {
        var parts = ConfigReader.ParseSettings(csb);
        var server = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text011() });
        if (!string.IsNullOrWhiteSpace(server) &&
            (server.StartsWith(StringTable.Text010(), StringComparison.OrdinalIgnoreCase) ||
             server.StartsWith(StringTable.Text134(), StringComparison.OrdinalIgnoreCase)))
        {
            // The user may be given under any of four keys; GetFirstValue takes the first one
            // found.
            var u = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text038(), StringTable.Text039(), StringTable.Text040(), StringTable.Text041() }) ?? StringTable.Text135();
            var p = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text042() }) ?? StringTable.Text136();
            var b = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text137(), StringTable.Text049() });
            return (server, u, p, b);
        }

        var host = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text024(), StringTable.Text025() }) ?? StringTable.Text026();
        var u2 = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text038(), StringTable.Text039(), StringTable.Text040(), StringTable.Text041() }) ?? StringTable.Text135();
        var p2 = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text042() }) ?? StringTable.Text136();
        var b2 = ConfigReader.GetFirstValue(parts, new[] { StringTable.Text137(), StringTable.Text049() });
        return (StringTable.Text010() + host, u2, p2, b2);
    }

    /// <summary>
    /// Copies the parsed settings into a case-insensitive dictionary and writes the resolved user
    /// and password over them. This way the defaults chosen by Parse reach the HTTP client even
    /// when the string leaves them out. The caller's dictionary is not changed.
    /// </summary>
    private static Dictionary<string, string?> ConfigWithCredentials(
        Dictionary<string, string?> original,
        string user,
        string password)
    {
        return new Dictionary<string, string?>(original, StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.Text038()] = user,
            [StringTable.Text042()] = password,
        };
    }

    /// <summary>
    /// Works out the HTTP base URLs from the same settings. A server value with the second prefix
    /// selects the secure scheme and secure default ports. The host comes from the server URI when
    /// it parses, and otherwise from the host keys. Example: secure server "...db1" with no port
    /// settings gives the management URL scheme, separator, "db1", separator, 18091, and the query
    /// URL ends in 18093.
    /// </summary>
    private static (
        Dictionary<string, string?> Config,
        string ManagementUrl,
        string QueryUrl,
        string User,
        string Password,
        string? Bucket) ParseForSdk(string csb)
    {
        var orig = ConfigReader.ParseSettings(csb);
        // Parse is reused only for the credentials and the bucket; its cluster URL is not needed
        // here.
        var (_, user, password, bucket) = Parse(csb);
        var uri = ConfigReader.GetFirstValue(orig, new[] { StringTable.Text011() });
        var secure = !string.IsNullOrWhiteSpace(uri)
            && uri.StartsWith(StringTable.Text134(), StringComparison.OrdinalIgnoreCase);
        var scheme = secure ? StringTable.Text138() : StringTable.Text029();
        var host = ConfigReader.GetFirstValue(orig, new[] { StringTable.Text024(), StringTable.Text025() }) ?? StringTable.Text026();
        if (!string.IsNullOrWhiteSpace(uri))
        {
            // The connection prefixes are swapped for other ones so that Uri.TryCreate can parse
            // the value. If parsing fails or finds no host, the host from the host keys stays in
            // place.
            var candidate = uri
                .Replace(StringTable.Text134(), StringTable.Text006(), StringComparison.OrdinalIgnoreCase)
                .Replace(StringTable.Text010(), StringTable.Text005(), StringComparison.OrdinalIgnoreCase);
            // Only the host is taken from the parsed URI; ports always come from the port settings
            // or their defaults.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var parsed) && !string.IsNullOrWhiteSpace(parsed.Host))
                host = parsed.Host;
        }

        var managementPort = ConfigReader.GetIntValue(orig, secure ? 18091 : 8091, new[] { StringTable.Text139(), StringTable.Text140(), StringTable.Text027() });
        var queryPort = ConfigReader.GetIntValue(orig, secure ? 18093 : 8093, new[] { StringTable.Text141() });
        var managementUrl = $"{scheme}{StringTable.Text030()}{host}{StringTable.Text031()}{managementPort}";
        var queryUrl = $"{scheme}{StringTable.Text030()}{host}{StringTable.Text031()}{queryPort}";
        return (orig, managementUrl, queryUrl, user, password, bucket);
    }

    /// <summary>
    /// Wraps the name in a delimiter, replacing each occurrence of that delimiter inside the name
    /// with another string table value. A null name becomes an empty quoted identifier.
    /// </summary>
    private static string QuoteIdent(string? name)
        => StringTable.Text142()
           + (name ?? string.Empty).Replace(StringTable.Text142(), StringTable.Text143())
           + StringTable.Text142();

    /// <summary>
    /// Maps a TableInfo to bucket, scope and collection. A Schema like "travel.inventory" with Name
    /// "airline" yields travel, inventory and airline. If Schema has no dot, a configured fallback
    /// bucket is used with a fixed default scope. This does not apply to the two excluded kinds,
    /// one of which ListTablesAsync gives to bucket-only entries. A blank Name always fails.
    /// </summary>
    private static bool TryResolveCollection(TableInfo table, string? fallbackBucket, out string bucket, out string scope, out string collection)
    {
        bucket = string.Empty;
        scope = string.Empty;
        collection = string.Empty;
        var rawTable = (table.Schema ?? string.Empty).Trim();
        var tableName = (table.Name ?? string.Empty).Trim();
        if (tableName.Length == 0) return false;
        if (rawTable.Length > 0)
        {
            // The split is limited to two parts, so "a.b.c" gives bucket "a" and scope "b.c".
            // Because empty entries are removed, "a." gives one part and drops to the fallback.
            var parts = rawTable.Split('.', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 2)
            {
                bucket = parts[0];
                scope = parts[1];
                collection = tableName;
                return true;
            }
        }
        if (!string.IsNullOrWhiteSpace(fallbackBucket)
            && !string.Equals(table.Kind, StringTable.Text144(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(table.Kind, StringTable.Text145(), StringComparison.OrdinalIgnoreCase))
        {
            bucket = fallbackBucket.Trim();
            scope = StringTable.Text146();
            collection = tableName;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Throws when the table can't be resolved, so callers must catch. The limit is clamped to
    /// 1..5000, so 0 becomes 1 and 10000 becomes 5000.
    /// </summary>
    private static string BuildCollectionPreview(TableInfo table, string? fallbackBucket, int limit)
    {
        if (!TryResolveCollection(table, fallbackBucket, out var bucket, out var scope, out var collection))
            throw new InvalidOperationException(StringTable.Text147());

        return $"{StringTable.Text148()}{QuoteIdent(bucket)}{StringTable.Text077()}{QuoteIdent(scope)}{StringTable.Text077()}{QuoteIdent(collection)}{StringTable.Text149()}{Math.Clamp(limit, 1, 5000)}{StringTable.Text101()}";
    }

    /// <summary>
    /// The bucket name is escaped because it becomes one segment of a URL path.
    /// </summary>
    private static string BuildScopesPath(string bucket)
        => StringTable.Text150() + Uri.EscapeDataString(bucket) + StringTable.Text151();

    /// <summary>
    /// Posts the statement as a form field to the query service. It returns the parsed response,
    /// which the caller must dispose; the document is disposed here before any throw. The body is
    /// parsed as JSON before the status is checked, so a non-JSON body fails with a parse
    /// exception. Errors are reported both for a failing status and for a successful status that
    /// has a non-empty errors array.
    /// </summary>
    private static async Task<JsonDocument> RunQueryableAsync(string csb, string sql)
    {
        var (config, _, queryUrl, user, password, _) = ParseForSdk(csb);
        using var client = JsonFetcher.CreateClient(ConfigWithCredentials(config, user, password), queryUrl);

        var form = new Dictionary<string, string>
        {
            [StringTable.Text773()] = sql,
        };
        using var content = new FormUrlEncodedContent(form);
        using var resp = await client.PostAsync(StringTable.Text774(), content);
        var stream = await resp.Content.ReadAsStreamAsync();
        var doc = await JsonDocument.ParseAsync(stream);

        if (!resp.IsSuccessStatusCode)
        {
            string fallbackMessages;
            // Without an errors array, the message only gives the numeric HTTP status, for example
            // 401.
            if (!doc.RootElement.TryGetProperty(StringTable.Text775(), out var errors) || errors.ValueKind != JsonValueKind.Array)
                fallbackMessages = $"{StringTable.Text776()}{(int)resp.StatusCode}";
            else
                fallbackMessages = string.Join(StringTable.Text777(), errors.EnumerateArray().Select(e => e.TryGetProperty(StringTable.Text771(), out var m) ? m.GetString() : e.GetRawText()).Where(s => !string.IsNullOrWhiteSpace(s)));
            doc.Dispose();
            throw new InvalidOperationException(fallbackMessages);
        }

        if (doc.RootElement.TryGetProperty(StringTable.Text775(), out var elements) && elements.ValueKind == JsonValueKind.Array && elements.GetArrayLength() > 0)
        {
            var messages = string.Join(StringTable.Text777(), elements.EnumerateArray().Select(e => e.TryGetProperty(StringTable.Text771(), out var m) ? m.GetString() : e.GetRawText()).Where(s => !string.IsNullOrWhiteSpace(s)));
            doc.Dispose();
            // If every error message was blank, a generic string table message is used instead.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(messages) ? StringTable.Text778() : messages);
        }
        return doc;
    }

    /// <summary>
    /// Returns bucket names from the management listing. Entries without a usable name are skipped.
    /// When the connection string names a bucket, only that bucket (compared case-insensitively) is
    /// kept. A root that is not an array gives an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ListBucketNamesAsync(string csb)
    {
        var (config, managementUrl, _, user, password, bucketFilter) = ParseForSdk(csb);
        using var client = JsonFetcher.CreateClient(ConfigWithCredentials(config, user, password), managementUrl);

        using var doc = await JsonFetcher.FetchJsonAsync(client, StringTable.Text779());
        var result = new List<string>();
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
        foreach (var bucket in doc.RootElement.EnumerateArray())
        {
            if (!bucket.TryGetProperty(StringTable.Text160(), out var nameElement)) continue;
            var name = nameElement.GetString();
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (!string.IsNullOrWhiteSpace(bucketFilter) && !string.Equals(name, bucketFilter, StringComparison.OrdinalIgnoreCase)) continue;
            result.Add(name);
        }
        return result;
    }

    /// <summary>
    /// Succeeds only by returning true; a failed connect, bucket listing or bucket open throws to
    /// the caller and nothing returns false. Opening the named bucket makes a missing or forbidden
    /// bucket fail the test.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var (clusterUrl, username, password, bucket) = Parse(connectionString);
        await using var cluster = await Cluster.ConnectAsync(clusterUrl, username, password);

        await cluster.Buckets.GetAllBucketsAsync();
        if (!string.IsNullOrWhiteSpace(bucket)) await cluster.BucketAsync(bucket);
        try
        {
            await cluster.PingAsync();
        }
        catch (NullReferenceException)
        {
            // A failing ping is ignored; the bucket calls above already succeeded.
        }
        return true;
    }

    /// <summary>
    /// Lists one entry per collection, with Schema "bucket.scope". If a bucket yields no
    /// collection, or its scopes request fails, it appears once as its own entry with an empty
    /// Schema and the bucket kind. Sorting by Schema puts these bucket entries first. Any failure
    /// outside the per-bucket step returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            var (config, managementUrl, _, user, password, bucketFilter) = ParseForSdk(connectionString);
            using var client = JsonFetcher.CreateClient(ConfigWithCredentials(config, user, password), managementUrl);
            using var doc = await JsonFetcher.FetchJsonAsync(client, StringTable.Text779());
            var tables = new List<TableInfo>();
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return tables;
            foreach (var bucket in doc.RootElement.EnumerateArray())
            {
                if (!bucket.TryGetProperty(StringTable.Text160(), out var nameElement)) continue;
                var bucketName = nameElement.GetString();
                // Because && binds tighter than ||, a bucket is skipped when its name is blank or
                // when a bucket filter is set and does not match.
                if (string.IsNullOrWhiteSpace(bucketName)
                    || !string.IsNullOrWhiteSpace(bucketFilter) && !string.Equals(bucketName, bucketFilter, StringComparison.OrdinalIgnoreCase)) continue;
                var found = false;
                try
                {
                    using var scopesDoc = await JsonFetcher.FetchJsonAsync(client, BuildScopesPath(bucketName));
                    if (scopesDoc.RootElement.TryGetProperty(StringTable.Text780(), out var scopes) && scopes.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var scope in scopes.EnumerateArray())
                        {
                            // Scopes without a name, or without a collections array, add nothing.
                            var scopeName = scope.TryGetProperty(StringTable.Text160(), out var candidateScope) ? candidateScope.GetString() : null;
                            if (string.IsNullOrWhiteSpace(scopeName)) continue;
                            if (!(scope.TryGetProperty(StringTable.Text700(), out JsonElement collections) && collections.ValueKind == JsonValueKind.Array)) continue;
                            foreach (var collection in collections.EnumerateArray())
                            {
                                var collectionName = collection.TryGetProperty(StringTable.Text160(), out var candidateName) ? candidateName.GetString() : null;
                                if (string.IsNullOrWhiteSpace(collectionName)) continue;
                                tables.Add(new TableInfo
                                {
                                    Schema = string.Concat(bucketName, StringTable.Text077(), scopeName),
                                    Name = collectionName,
                                    Kind = StringTable.Text547(),
                                });
                                found = true;
                            }
                        }
                    }
                }
                catch
                {
                }

                // found stays false both when a bucket has no named collections and when fetching
                // its scopes threw.
                if (!found)
                    tables.Add(new TableInfo { Schema = string.Empty, Name = bucketName, Kind = StringTable.Text144() });
            }

            return tables.OrderBy(t => t.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// Infers columns by sampling up to 50 documents through the preview statement. For each
    /// property it counts how many rows contain it and how often each JSON kind appears. Rows that
    /// are not objects are ignored. Any failure, including an unresolvable table, gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            // The configured bucket is passed as the fallback so tables without a "bucket.scope"
            // Schema can still resolve.
            var bucket = ParseForSdk(connectionString).Bucket;
            var sql = BuildCollectionPreview(table, bucket, 50);
            using var doc = await RunQueryableAsync(connectionString, sql);

            if (!doc.RootElement.TryGetProperty(StringTable.Text491(), out var results) || results.ValueKind != JsonValueKind.Array)
                return Array.Empty<ColumnInfo>();

            var columnValues = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var presenceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var rowCount = 0;

            foreach (var row in results.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                rowCount++;

                foreach (var property in row.EnumerateObject())
                {
                    presenceCounts[property.Name] = presenceCounts.TryGetValue(property.Name, out var present) ? present + 1 : 1;
                    var typeLabel = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => StringTable.Text114(),
                        JsonValueKind.Number => StringTable.Text115(),
                        JsonValueKind.True or JsonValueKind.False => StringTable.Text116(),
                        JsonValueKind.Null => StringTable.Text113(),
                        JsonValueKind.Object => StringTable.Text499(),
                        JsonValueKind.Array => StringTable.Text631(),
                        _ => StringTable.Text123(),
                    };

                    if (!columnValues.TryGetValue(property.Name, out var labels))
                    {
                        labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        columnValues[property.Name] = labels;
                    }
                    labels[typeLabel] = labels.TryGetValue(typeLabel, out var count) ? count + 1 : 1;
                }
            }

            // With no object rows, no columns can be inferred.
            if (rowCount == 0) return Array.Empty<ColumnInfo>();

            // The column named by one string table value sorts first; the rest sort
            // alphabetically, ignoring case.
            var orderedColumns = columnValues.Keys
                .OrderBy(column => column.Equals(StringTable.Text772(), StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(column => column, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var samples = new List<ColumnInfo>();
            for (var i = 0; i < orderedColumns.Count; i++)
            {
                var columnName = orderedColumns[i];
                // The most frequent kind wins. OrderByDescending is stable, so on a tie the kind
                // seen first wins. Example: 3 strings and 3 nulls where a string came first gives
                // the string label.
                var dominantType = columnValues[columnName].OrderByDescending(p => p.Value).FirstOrDefault().Key ?? StringTable.Text123();
                // A column is nullable when some sampled rows lack it: present in 48 of 50 rows
                // gives true. A property present in every row with null values still gives false.
                var isNullable = presenceCounts.TryGetValue(columnName, out var present) ? present < rowCount : true;
                samples.Add(new ColumnInfo
                {
                    Name = columnName,
                    Ordinal = i + 1,
                    DataType = dominantType,
                    IsNullable = isNullable,
                    IsPrimaryKey = columnName.Equals(StringTable.Text772(), StringComparison.OrdinalIgnoreCase) || columnName.Equals(StringTable.Text351(), StringComparison.OrdinalIgnoreCase),
                });
            }
            return samples;
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    /// <summary>
    /// Trims whitespace and trailing semicolons; an empty statement returns a table of help lines.
    /// Two statement shapes, matched by regex, are answered from the management service. All other
    /// statements are sent to the query service. Errors are returned as a two-line table with the
    /// exception type and message.
    /// </summary>
    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var statement = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (statement.Length == 0) return DataTableBuilder.FromLines(new[] { StringTable.Text781(), StringTable.Text098(), StringTable.Text078(), StringTable.Text782(), StringTable.Text783() });

        // This listing also respects the bucket set in the connection string, because
        // ListBucketNamesAsync applies it.
        if (Regex.IsMatch(statement, StringTable.Text728(), RegexOptions.IgnoreCase))
        {
            try
            {
                var bucketNames = await ListBucketNamesAsync(connectionString);
                var table = new DataTable(StringTable.Text729());
                table.Columns.Add(StringTable.Text715(), typeof(string));
                foreach (var name in bucketNames) table.Rows.Add(name);
                return table;
            }
            catch (Exception ex)
            {
                return DataTableBuilder.FromLines(new[] { string.Concat(StringTable.Text784(), ex.GetType().Name), ex.Message });
            }
        }

        var schemaMatch = Regex.Match(statement, StringTable.Text785(), RegexOptions.IgnoreCase);
        if (schemaMatch.Success)
        {
            try
            {
                // If the optional named group matched, rows are narrowed to that bucket as well.
                var bucketFilter = schemaMatch.Groups[StringTable.Text715()].Success ? schemaMatch.Groups[StringTable.Text715()].Value : null;
                var tables = await ListTablesAsync(connectionString);
                var table = new DataTable(StringTable.Text700());
                table.Columns.Add(StringTable.Text715(), typeof(string));
                table.Columns.Add(StringTable.Text786(), typeof(string));
                table.Columns.Add(StringTable.Text701(), typeof(string));
                // Only collection entries are listed; bucket-only entries from ListTablesAsync
                // have no scope and are left out.
                foreach (var row in tables.Where(t => string.Equals(t.Kind, StringTable.Text547(), StringComparison.OrdinalIgnoreCase)))
                {
                    var parts = (row.Schema ?? string.Empty).Split('.', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (parts.Length != 2) continue;
                    if (string.IsNullOrWhiteSpace(bucketFilter) || string.Equals(parts[0], bucketFilter, StringComparison.OrdinalIgnoreCase))
                        table.Rows.Add(parts[0], parts[1], row.Name);
                }
                return table;
            }
            catch (Exception ex)
            {
                return DataTableBuilder.FromLines(new[] { string.Concat(StringTable.Text784(), ex.GetType().Name), ex.Message });
            }
        }

        try
        {
            // The same suffix the preview statement ends with is added to the trimmed statement.
            using var doc = await RunQueryableAsync(connectionString, string.Concat(statement, StringTable.Text101()));
            if (!doc.RootElement.TryGetProperty(StringTable.Text491(), out var results) || results.ValueKind != JsonValueKind.Array)
                return new DataTable(StringTable.Text787());

            // Each row is cloned, so the rows stay valid independently of the response document,
            // which is disposed when the method ends.
            var rows = results.EnumerateArray().Select(r => r.Clone()).ToList();
            if (rows.Count == 0) return new DataTable(StringTable.Text787());

            // When all rows are objects, they become columns through FromDictionaries. Otherwise,
            // for scalar or mixed results, each row goes into one object column, with JSON null
            // stored as DBNull.
            if (rows.All(r => r.ValueKind == JsonValueKind.Object))
                return DataTableBuilder.FromDictionaries(StringTable.Text787(), rows, 200);

            var result = new DataTable(StringTable.Text787());
            result.Columns.Add(StringTable.Text059(), typeof(object));
            foreach (var row in rows)
                result.Rows.Add(DataTableBuilder.ToObjectValue(row) ?? DBNull.Value);
            return result;
        }
        catch (Exception ex)
        {
            return DataTableBuilder.FromLines(new[] { string.Concat(StringTable.Text788(), ex.GetType().Name), ex.Message });
        }
    }

    /// <summary>
    /// No fallback bucket is passed here, so only tables whose Schema holds "bucket.scope" get a
    /// 25-row preview. Null tables and unresolvable ones fall back to a fixed string.
    /// </summary>
    public string GetSampleQuery(TableInfo table)
    {
        try
        {
            if (table is not null)
                return BuildCollectionPreview(table, null, 25);
        }
        catch {/* fall through */}

        return StringTable.Text078();
    }
}
