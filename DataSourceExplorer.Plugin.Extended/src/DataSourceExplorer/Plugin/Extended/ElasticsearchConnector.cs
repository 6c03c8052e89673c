/*
 * Connects the data-source explorer to Elasticsearch or OpenSearch clusters over their REST API.
 * Each operation parses the connection string into settings, builds a base URL that defaults to
 * port 9200, and opens its own HttpClient that is disposed when the call ends. Index listing reads
 * _cat/indices, and column discovery infers field types from a 25-document match_all sample.
 * Queries accept a few text forms, each turned into a POST to an index's _search endpoint. Listing
 * failures collapse to empty results, while query failures come back as message tables built by
 * DataTableBuilder.FromLines.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Plugin.Extended;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// Elasticsearch connector expressed over REST API endpoints.
/// </summary>
public sealed class ElasticsearchConnector : IDataSourceConnector
{
    public string Name => "Elasticsearch (dedicated)";

    /// <summary>
    /// Accepts both Elasticsearch and OpenSearch types, because both are served by the same REST
    /// calls; a blank connection string is rejected before any parsing.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString)
        => (type == DataSourceType.Elasticsearch || type == DataSourceType.OpenSearch)
           && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// Returns the base URL alongside the client, although the callers in this class only use the
    /// client.
    /// </summary>
    private static (HttpClient Client, string BaseUrl) CreateClient(string connectionString, int defaultPort)
    {
        Dictionary<string, string> settings = ConfigReader.ParseSettings(connectionString);
        string baseUrl = ConfigReader.BuildBaseUrl(settings, defaultPort);
        return (JsonFetcher.CreateClient(settings, baseUrl), baseUrl);
    }

    /// <summary>
    /// Success is reported only by returning true; a non-success status makes
    /// EnsureSuccessStatusCode throw, and any HTTP or parsing error also propagates to the caller
    /// instead of becoming false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        using HttpClient client = CreateClient(connectionString, 9200).Client;
        using HttpResponseMessage response = await client.GetAsync("_cluster/health");
        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            using HttpClient client = CreateClient(connectionString, 9200).Client;
            using JsonDocument document = await JsonFetcher.FetchJsonAsync(client, "_cat/indices?format=json");
            var indices = new List<TableInfo>();
            // EnumerateArray throws if the root is not a JSON array; the catch below turns that
            // into an empty list.
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                if (!item.TryGetProperty("index", out JsonElement indexElement))
                {
                    continue;
                }

                // A null index name becomes empty and is then skipped by the blank check.
                string indexName = indexElement.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(indexName))
                {
                    continue;
                }

                indices.Add(new TableInfo
                {
                    Name = indexName,
                    Schema = "",
                    Kind = "elasticsearch_index"
                });
            }

            // Sorted case-insensitively so the index list has a stable order regardless of the
            // order the server returns.
            return indices.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Every failure, from an unreachable host to malformed JSON, looks the same to callers
            // as a cluster with no indices.
            return Array.Empty<TableInfo>();
        }
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            using HttpClient client = CreateClient(connectionString, 9200).Client;

            // Serializes to {"size":25,"query":{"match_all":{}}}, so at most 25 documents are
            // sampled to infer columns.
            string body = JsonSerializer.Serialize(new SearchBody<int, MatchAllQuery<EmptyObject>>(25, new MatchAllQuery<EmptyObject>(new EmptyObject())));

            using var response = await client.PostAsync($"{Uri.EscapeDataString(table.Name)}/_search", new StringContent(body, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

            if (!document.RootElement.TryGetProperty("hits", out JsonElement hits) ||
                !hits.TryGetProperty("hits", out JsonElement hitsArray) ||
                hitsArray.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<ColumnInfo>();
            }

            // typeSamples counts, per field, how often each JSON kind was seen; valuePresence
            // counts how many sampled documents contained the field. Both compare names
            // case-insensitively, so "Name" and "name" merge into one column.
            var typeSamples = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var valuePresence = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int totalRows = 0;

            foreach (JsonElement hit in hitsArray.EnumerateArray())
            {
                if (!hit.TryGetProperty("_source", out JsonElement source) || source.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Only hits with an object _source count toward totalRows, so hits without a
                // source do not make fields nullable.
                totalRows++;
                foreach (JsonProperty property in source.EnumerateObject())
                {
                    // An explicit JSON null still counts as present here; it affects DataType (as
                    // "null") but not IsNullable.
                    valuePresence[property.Name] = valuePresence.TryGetValue(property.Name, out int count) ? count + 1 : 1;

                    string typeName = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => "string",
                        JsonValueKind.Number => "number",
                        JsonValueKind.True or JsonValueKind.False => "boolean",
                        JsonValueKind.Null => "null",
                        JsonValueKind.Object => "object",
                        JsonValueKind.Array => "array",
                        _ => "unknown"
                    };

                    if (!typeSamples.TryGetValue(property.Name, out Dictionary<string, int>? byType))
                    {
                        byType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        typeSamples[property.Name] = byType;
                    }

                    byType[typeName] = byType.TryGetValue(typeName, out int tCount) ? tCount + 1 : 1;
                }
            }

            // A sample in which no hit carried an object _source yields no columns at all.
            if (totalRows == 0)
            {
                return Array.Empty<ColumnInfo>();
            }

            var orderedNames = typeSamples.Keys.OrderBy(static key => key, StringComparer.OrdinalIgnoreCase).ToList();
            var columns = new List<ColumnInfo>();
            for (int i = 0; i < orderedNames.Count; i++)
            {
                string name = orderedNames[i];
                // The most frequent kind wins; on a tie the stable sort keeps the kind first seen.
                // Example: 3 strings and 2 numbers gives "string".
                string dataType = typeSamples[name]
                    .OrderByDescending(static kv => kv.Value)
                    .FirstOrDefault().Key ?? "unknown";
                // Ordinals are 1-based in alphabetical order. IsNullable is true when the field
                // was missing from some sampled document, e.g. present in 20 of 25 hits.
                columns.Add(new ColumnInfo
                {
                    Name = name,
                    Ordinal = i + 1,
                    DataType = dataType,
                    IsNullable = !valuePresence.TryGetValue(name, out int seen) || seen < totalRows
                });
            }

            return columns;
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // Surrounding whitespace and every trailing semicolon are removed, so "SELECT * FROM
        // logs;;" reaches the SELECT pattern as "SELECT * FROM logs".
        string query = (sql ?? "").Trim().TrimEnd(';');
        if (query.Length == 0)
        {
            return DataTableBuilder.FromLines(new[] { "No query provided.", "SELECT * FROM _all LIMIT 25;", StringTable.GG(), StringTable.Gg() });
        }

        // The settings are parsed here rather than through CreateClient because the raw-body form
        // below also reads an index name from them.
        Dictionary<string, string> settings = ConfigReader.ParseSettings(connectionString);
        string baseUrl = ConfigReader.BuildBaseUrl(settings, 9200);
        using HttpClient client = JsonFetcher.CreateClient(settings, baseUrl);

        // When the query matches the pattern from StringTable.GH(), indices are listed. Unlike
        // ListTablesAsync, server order is kept and entries with empty names are still added.
        if (Regex.IsMatch(query, StringTable.GH(), RegexOptions.IgnoreCase))
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync("_cat/indices?format=json");
                response.EnsureSuccessStatusCode();
                using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var rows = new DataTable("ElasticsearchIndices");
                rows.Columns.Add("index", typeof(string));
                foreach (JsonElement item in document.RootElement.EnumerateArray())
                {
                    if (item.TryGetProperty("index", out JsonElement index))
                    {
                        rows.Rows.Add(index.GetString() ?? "");
                    }
                }

                return rows;
            }
            catch (Exception ex)
            {
                return DataTableBuilder.FromLines(new[] { $"Elasticsearch query failed: {ex.GetType().Name}", ex.Message });
            }
        }

        // Handles a bare "/_search" followed by a JSON body, with the index taken from the
        // connection settings. Example: "/_search?{\"size\":5}" posts {"size":5}. Queries starting
        // with "/_search" that do not end in "}" fall through and match none of the later forms.
        if (query.StartsWith("/_search", StringComparison.Ordinal) && query.EndsWith("}", StringComparison.Ordinal))
        {
            string indexName = ConfigReader.GetFirstValue(settings, new[] { StringTable.GK() });
            if (string.IsNullOrWhiteSpace(indexName))
            {
                return DataTableBuilder.FromLines(new[] { StringTable.Gk(), StringTable.GL() });
            }

            // Only the leading "?" characters are trimmed; the remaining text is posted unchanged
            // as the request body.
            return await ExecuteSearchAsync(client, indexName, query.Substring("/_search".Length).TrimStart('?'));
        }

        Match searchMatch = Regex.Match(query, @"^(?<index>[A-Za-z0-9_,*.+\-]+|_all)/_search(?:\?(?<query>.*))?$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (searchMatch.Success)
        {
            string idx = searchMatch.Groups["index"].Value;
            string payload = searchMatch.Groups["query"].Value;
            return await ExecuteSearchAsync(client, idx, payload);
        }

        Match selectMatch = Regex.Match(query, @"^SELECT\s+\*\s+FROM\s+(?<index>[A-Za-z0-9_,*.+\-]+)(?:\s+LIMIT\s+(?<limit>\d+))?\s*;?$",
            RegexOptions.IgnoreCase);
        if (selectMatch.Success)
        {
            string indexName = selectMatch.Groups["index"].Value;
            int limit = 25;
            // A limit that overflows int fails TryParse and keeps 25; parsed values are clamped,
            // so 0 becomes 1 and 10000 becomes 5000.
            if (selectMatch.Groups["limit"].Success && int.TryParse(selectMatch.Groups["limit"].Value, out int parsedLimit))
            {
                limit = Math.Clamp(parsedLimit, 1, 5000);
            }

            string payload = JsonSerializer.Serialize(new SearchBody<int, MatchAllQuery<EmptyObject>>(limit, new MatchAllQuery<EmptyObject>(new EmptyObject())));
            return await ExecuteSearchAsync(client, indexName, payload);
        }

        // Any text matching none of the forms above returns guidance lines instead of a request.
        return DataTableBuilder.FromLines(new[]
        {
            "Unsupported Elasticsearch query form.",
            "SELECT * FROM _all LIMIT 25;",
            StringTable.GN(),
            StringTable.Gn(),
            StringTable.GO()
        });
    }

    /// <summary>
    /// Each hit becomes one dictionary: _id, _index and _score first, then the _source fields. Keys
    /// are case-insensitive, so a source field named "_id" overwrites the hit's metadata value.
    /// Rows are then handed to DataTableBuilder.FromDictionaries, using the index name as the table
    /// name.
    /// </summary>
    private static async Task<DataTable> ExecuteSearchAsync(HttpClient client, string indexName, string payload)
    {
        try
        {
            using var response = await client.PostAsync($"{Uri.EscapeDataString(indexName)}/_search", new StringContent(payload, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

            if (!document.RootElement.TryGetProperty("hits", out JsonElement hits) ||
                !hits.TryGetProperty("hits", out JsonElement hitsArray) ||
                hitsArray.ValueKind != JsonValueKind.Array)
            {
                return DataTableBuilder.FromLines(new[] { "The response did not contain search hits." });
            }

            var rows = new List<Dictionary<string, object?>>();
            foreach (JsonElement hit in hitsArray.EnumerateArray())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                if (hit.TryGetProperty("_id", out JsonElement id))
                {
                    // GetString throws if _id is not a JSON string; the catch below reports that
                    // as a failed search.
                    row["_id"] = id.GetString();
                }

                if (hit.TryGetProperty("_index", out JsonElement index))
                {
                    row["_index"] = index.GetString();
                }

                if (hit.TryGetProperty("_score", out JsonElement score))
                {
                    row["_score"] = DataTableBuilder.ToObjectValue(score);
                }

                if (hit.TryGetProperty("_source", out JsonElement source) && source.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty property in source.EnumerateObject())
                    {
                        row[property.Name] = DataTableBuilder.ToObjectValue(property.Value);
                    }
                }

                rows.Add(row);
            }

            return DataTableBuilder.FromDictionaries(indexName, rows, 200);
        }
        catch (Exception ex)
        {
            // Any error, including a non-success status or unparsable JSON, becomes a two-line
            // table naming the exception type and message.
            return DataTableBuilder.FromLines(new[] { $"Search request failed: {ex.GetType().Name}", ex.Message });
        }
    }

    /// <summary>
    /// Produces the SELECT form that QueryAsync recognises, with that form's default limit of 25,
    /// and uses _all when no table is chosen.
    /// </summary>
    public string GetSampleQuery(TableInfo? table)
        => table is null
            ? "SELECT * FROM _all LIMIT 25;"
            : $"SELECT * FROM {table.Name} LIMIT 25;";
}

/// <summary>
/// The _search body {"size":n,"query":{...}}.
/// </summary>
internal sealed record SearchBody<TSize, TQuery>(
    [property: System.Text.Json.Serialization.JsonPropertyName("size")] TSize Size,
    [property: System.Text.Json.Serialization.JsonPropertyName("query")] TQuery Query);

/// <summary>
/// A query that matches every document: {"match_all":{...}}.
/// </summary>
internal sealed record MatchAllQuery<T>([property: System.Text.Json.Serialization.JsonPropertyName("match_all")] T MatchAll);

/// <summary>
/// The empty options object of match_all: {}.
/// </summary>
internal sealed record EmptyObject;
