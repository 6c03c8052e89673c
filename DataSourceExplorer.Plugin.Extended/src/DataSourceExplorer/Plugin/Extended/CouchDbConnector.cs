/*
 * Connects to a CouchDB server over HTTP and exposes it through the IDataSourceConnector contract,
 * treating each CouchDB database as a table. Every operation builds a new HttpClient from the
 * parsed connection-string settings, makes REST calls, and disposes the client when it is done.
 * QueryAsync takes a small command language instead of SQL: a list command, a database/document
 * GET path, or a database name followed by a Mango selector. Each reply or error comes back as a
 * DataTable. Column metadata is fixed rather than read from the server.
 */
using ConnectionStrings;
using DataSourceExplorer.Contracts;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class CouchDbConnector : IDataSourceConnector
{
    public string Name => "CouchDB";

    public bool CanHandle(DataSourceType type, string connectionString)
        => type == DataSourceType.CouchDb && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// The caller owns the returned client and must dispose it. 5984 is the port value handed to
    /// BuildBaseUrl, and every caller here discards the out properties.
    /// </summary>
    private static HttpClient CreateClient(string connectionString, out Dictionary<string, string> properties)
    {
        properties = ConfigReader.ParseSettings(connectionString);
        var endpoint = ConfigReader.BuildBaseUrl(properties, 5984);
        return JsonFetcher.CreateClient(properties, endpoint);
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        using var client = CreateClient(connectionString, out _);
        // Tries the database list first. If that fails, a successful request to the server root
        // still counts as connected. If the root also fails, EnsureSuccessStatusCode throws to the
        // caller.
        var response = await client.GetAsync("_all_dbs");
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        var root = await client.GetAsync(string.Empty);
        root.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            using var client = CreateClient(connectionString, out _);
            using var document = await JsonFetcher.FetchJsonAsync(client, "_all_dbs");
            var tables = new List<TableInfo>();
            // Expects a JSON array of names. Null or blank entries are skipped, and a non-string
            // entry makes GetString throw, which the catch below absorbs.
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var name = item.GetString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    tables.Add(new TableInfo
                    {
                        Name = name,
                        Schema = string.Empty,
                        Kind = "Database"
                    });
                }
            }

            return tables.OrderBy(static x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Any failure, such as an unreachable server, a non-success status or a non-array
            // body, yields an empty list instead of an exception. The "list" command then shows an
            // empty table.
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// Returns the same three columns for every database without contacting the server. Both
    /// arguments are ignored.
    /// </summary>
    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
        => Task.FromResult<IReadOnlyList<ColumnInfo>>(new[]
        {
            new ColumnInfo { Name = "_id", Ordinal = 1, DataType = "string", IsNullable = false, IsPrimaryKey = true },
            new ColumnInfo { Name = "_rev", Ordinal = 2, DataType = "string", IsNullable = true },
            new ColumnInfo { Name = "document", Ordinal = 3, DataType = "json", IsNullable = true }
        });

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // All trailing semicolons are stripped, so " list;; " becomes "list". Whitespace before a
        // semicolon survives, which the patterns below tolerate with \s*$.
        var trimmed = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (trimmed.Length == 0)
        {
            return DataTableBuilder.FromLines(new[]
            {
                "── No operation ──",
                "list",
                "Use list, databases, or GET /{db}/_all_docs",
                "{db} {selector} limit N"
            });
        }

        if (Regex.IsMatch(trimmed, @"^(list|databases|_all_dbs)\s*$", RegexOptions.IgnoreCase))
        {
            var tables = await ListTablesAsync(connectionString);
            var table = new DataTable("CouchDB Databases");
            table.Columns.Add("name", typeof(string));
            foreach (var item in tables)
            {
                table.Rows.Add(item.Name);
            }

            return table;
        }

        // Tried before the Mango pattern, so any input containing db/doc lands here. For example,
        // "GET /orders/_all_docs" gives db "orders" and doc "_all_docs". The doc text is escaped
        // whole, so "a/b" is sent as "a%2Fb".
        var getMatch = Regex.Match(trimmed, @"^(?:GET\s+)?\/?(?<db>[A-Za-z0-9_$()+\-]+)\/(?<doc>\S+)\s*$", RegexOptions.IgnoreCase);
        if (getMatch.Success)
        {
            try
            {
                using var client = CreateClient(connectionString, out _);
                var db = getMatch.Groups["db"].Value;
                var doc = getMatch.Groups["doc"].Value;
                using var response = await client.GetAsync(Uri.EscapeDataString(db) + "/" + Uri.EscapeDataString(doc));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                using var document = JsonDocument.Parse(json);
                return DataTableBuilder.FromDictionaries("document", new[] { document.RootElement }, 200);
            }
            catch (Exception ex)
            {
                return DataTableBuilder.FromLines(new[]
                {
                    "CouchDB error: " + ex.GetType().Name,
                    ex.Message
                });
            }
        }

        // For example, "orders find selector {\"status\":\"open\"} limit 10" matches. Singleline
        // lets the selector span lines, and the greedy .* runs to the last closing brace. A count
        // needs the word "limit" before it.
        var find = Regex.Match(trimmed, @"^(?<db>[A-Za-z0-9_$()+\-]+)\s+(?:find\s+)?(?:selector\s+)?(?<selector>\{.*\})(?:\s+(?:limit\s+)(?<limit>\d+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (find.Success)
        {
            try
            {
                using var client = CreateClient(connectionString, out _);
                var db = find.Groups["db"].Value;
                var limit = 50;
                if (find.Groups["limit"].Success && int.TryParse(find.Groups["limit"].Value, out var parsedLimit))
                {
                    // The limit defaults to 50. A parsed value is clamped, so 0 becomes 1 and 9000
                    // becomes 5000. An overflowing value such as 99999999999 fails TryParse and
                    // keeps 50.
                    limit = Math.Clamp(parsedLimit, 1, 5000);
                }

                // Mango queries are POSTed with the selector and the limit in the body.
                var body = "{\"selector\":" + find.Groups["selector"].Value + ",\"limit\":" + limit + "}";
                using var response = await client.PostAsync($"{Uri.EscapeDataString(db)}/_find", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // The server reply must hold a "docs" array. Otherwise a one-line message is
                // returned instead of rows.
                if (!doc.RootElement.TryGetProperty("docs", out var docs) || docs.ValueKind != JsonValueKind.Array)
                {
                    return DataTableBuilder.FromLines(new[] { "Invalid Mango response." });
                }

                var rows = new List<JsonElement>();
                foreach (var item in docs.EnumerateArray())
                {
                    // Only object entries become rows.
                    if (item.ValueKind == JsonValueKind.Object)
                    {
                        rows.Add(item);
                    }
                }

                return DataTableBuilder.FromDictionaries(db, rows, 200);
            }
            catch (Exception ex)
            {
                return DataTableBuilder.FromLines(new[]
                {
                    "CouchDB error: " + ex.GetType().Name,
                    ex.Message
                });
            }
        }

        // Reached when the text matches none of the three command forms.
        return DataTableBuilder.FromLines(new[]
        {
            "CouchDB usage",
            "list",
            "GET /{db}/_all_docs",
            "{db} {selector} limit N"
        });
    }

    /// <summary>
    /// With no table this returns "list". For table "orders" it returns "GET /orders/_all_docs",
    /// which the GET pattern in QueryAsync accepts.
    /// </summary>
    public string GetSampleQuery(TableInfo? table) => table is null
        ? "list"
        : "GET /" + table.Name + "/_all_docs";
}
