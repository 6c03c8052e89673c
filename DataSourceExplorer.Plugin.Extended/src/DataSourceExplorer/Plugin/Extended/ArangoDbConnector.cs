/*
 * Exposes an ArangoDB server over its HTTP API through the IDataSourceConnector contract. Each
 * public method builds a fresh client from the connection string via CreateClient and disposes it
 * when finished. ListTablesAsync lists every database and then each database's collections.
 * ListColumnsAsync samples documents to infer field types. QueryAsync turns a small command
 * language or raw AQL into a DataTable, and ExecuteAqlAsync runs the cursor call and shapes the
 * rows.
 */
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class ArangoDbConnector : IDataSourceConnector
{
    public string Name => "ArangoDB";

    public bool CanHandle(DataSourceType type, string connectionString) => type == DataSourceType.ArangoDb && !string.IsNullOrWhiteSpace(connectionString);

    /// <summary>
    /// No catch here: a failed request or non-success status throws out of the method, so it either
    /// returns true or raises an exception.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        var (http, _, _) = CreateClient(connectionString);
        using (http)
        {
            using var response = await http.GetAsync("/_api/version");
            response.EnsureSuccessStatusCode();
        }
        return true;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            var (http, _, _) = CreateClient(connectionString);
            using (http)
            {
                // Each string in the "result" array of this response is treated as a database
                // name, and the collections of each database are then fetched in turn.
                using var doc = await JsonFetcher.FetchJsonAsync(http, StringTable.Text694());
                if (!doc.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array) return Array.Empty<TableInfo>();
                var list = new List<TableInfo>();
                foreach (var dbItem in result.EnumerateArray())
                {
                    var db = dbItem.GetString() ?? "";
                    // Blank or non-string entries are skipped, since GetString gives null for
                    // them.
                    if (string.IsNullOrWhiteSpace(db)) continue;
                    using var collDoc = await JsonFetcher.FetchJsonAsync(http, "/_db/" + Uri.EscapeDataString(db) + "/_api/collection");
                    if (!collDoc.RootElement.TryGetProperty("result", out var colls) || colls.ValueKind != JsonValueKind.Array) continue;
                    foreach (var item in colls.EnumerateArray())
                    {
                        var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        if (!string.IsNullOrWhiteSpace(name)) list.Add(new TableInfo { Schema = db, Name = name, Kind = "Collection" });
                    }
                }
                // Rows are sorted case-insensitively by database and then by collection. Any
                // failure anywhere in the loop returns an empty list rather than a partial one.
                return list.OrderBy(t => t.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
        catch { return Array.Empty<TableInfo>(); }
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            var (http, values, _) = CreateClient(connectionString);
            using (http)
            {
                // The database comes from the table's Schema first, then the "database" setting,
                // then "_system".
                var db = !string.IsNullOrWhiteSpace(table.Schema) ? table.Schema : ConfigReader.GetFirstValue(values, ["database"]) ?? "_system";
                // "@@collection" is a collection bind parameter, so the name goes in as a bind
                // variable rather than as query text. Only up to 10 documents are sampled, so
                // fields that appear only in later documents are not reported.
                var body = JsonSerializer.Serialize(new { query = "FOR d IN @@collection LIMIT 10 RETURN d", bindVars = new Dictionary<string, string> { ["@collection"] = table.Name }, batchSize = 10 });
                var jsonPath = "/_db/" + Uri.EscapeDataString(db) + "/_api/cursor";
                using var response = await http.PostAsync(jsonPath, new StringContent(body, Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array) return Array.Empty<ColumnInfo>();
                var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in result.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    foreach (var prop in row.EnumerateObject())
                    {
                        // The first document that has a field decides its type, with names
                        // compared case-insensitively. For example, if "age" is a number in the
                        // first document and a string in the second, it stays NUMBER.
                        if (types.ContainsKey(prop.Name)) continue;
                        types[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => "STRING",
                            JsonValueKind.Number => "NUMBER",
                            JsonValueKind.True or JsonValueKind.False => "BOOLEAN",
                            JsonValueKind.Null => "UNKNOWN",
                            JsonValueKind.Object => "OBJECT",
                            JsonValueKind.Array => "ARRAY",
                            _ => "UNKNOWN"
                        };
                    }
                }
                // Ordinals are 1-based and follow alphabetical order, not document order. Fields
                // "name" and "age" give age=1 and name=2. Every column is marked nullable because
                // presence is not checked across documents.
                return types.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select((kv, i) => new ColumnInfo { Name = kv.Key, Ordinal = i + 1, DataType = kv.Value, IsNullable = true }).ToList();
            }
        }
        catch { return Array.Empty<ColumnInfo>(); }
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var text = (sql ?? "").Trim().TrimEnd(';');
        // Empty or whitespace-only input, including a lone ";", returns help lines before any
        // client is created.
        if (text.Length == 0) return DataTableBuilder.FromLines(new[] { StringTable.Text696(), StringTable.Text075(), StringTable.Text078(), StringTable.Text697(), StringTable.Text698() });
        var (http, values, _) = CreateClient(connectionString);
        // The branches are tried in order: LIST COLLECTIONS, the collection-listing pattern, an
        // AQL-style leading word, and then the collection-read pattern. The first match wins.
        if (Regex.IsMatch(text, "^LIST\\s+COLLECTIONS$", RegexOptions.IgnoreCase))
        {
            using (http)
            {
                // LIST COLLECTIONS has no database argument, so it always uses the configured
                // database or "_system".
                var db = ConfigReader.GetFirstValue(values, ["database"]) ?? "_system";
                using var doc = await JsonFetcher.FetchJsonAsync(http, "/_db/" + Uri.EscapeDataString(db) + "/_api/collection");
                var dt = new DataTable("arangodb_collections");
                dt.Columns.Add("name", typeof(string));
                if (doc.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Array)
                    foreach (var item in result.EnumerateArray()) dt.Rows.Add(item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "");
                return dt;
            }
        }
        var col = Regex.Match(text, StringTable.Text699(), RegexOptions.IgnoreCase);
        if (col.Success)
        {
            // An explicit database in the command wins; otherwise the "database" setting, then
            // "_system".
            string db = col.Groups["db"].Success ? col.Groups["db"].Value : (ConfigReader.GetFirstValue(values, ["database"]) ?? "_system");
            using (http)
            {
                using var doc = await JsonFetcher.FetchJsonAsync(http, "/_db/" + Uri.EscapeDataString(db) + "/_api/collection");
                var dt = new DataTable(StringTable.Text700());
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add(StringTable.Text701(), typeof(string));
                dt.Columns.Add(StringTable.Text056(), typeof(int));
                dt.Columns.Add(StringTable.Text702(), typeof(bool));
                if (doc.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in result.EnumerateArray())
                    {
                        var name = item.TryGetProperty("name", out var n) ? n.GetString() : "";
                        // A missing or non-integer value becomes 0.
                        var kind = item.TryGetProperty(StringTable.Text056(), out var k) && k.TryGetInt32(out var kv) ? kv : 0;
                        // The flag is read only when the JSON value is a real boolean; anything
                        // else counts as false.
                        var isSystem = item.TryGetProperty(StringTable.Text702(), out var s) && (s.ValueKind == JsonValueKind.True || s.ValueKind == JsonValueKind.False) ? s.GetBoolean() : false;
                        // GetString can return null for a non-string name, so it is coalesced
                        // here.
                        dt.Rows.Add(name ?? "", db, kind, isSystem);
                    }
                }
                return dt;
            }
        }
        // A leading AQL, SELECT, WITH, FOR or RETURN word sends the text to the server against the
        // configured database; the AQL marker word itself is dropped first.
        if (Regex.IsMatch(text, "^(AQL|SELECT|WITH|FOR|RETURN)\\b", RegexOptions.IgnoreCase))
        {
            var m = ConfigReader.GetFirstValue(values, ["database"]) ?? "_system";
            return await ExecuteAqlAsync(http, m, Regex.Replace(text, "^AQL\\b\\s*", "", RegexOptions.IgnoreCase));
        }
        var target = Regex.Match(text, StringTable.Text704(), RegexOptions.IgnoreCase);
        if (!target.Success) return DataTableBuilder.FromLines(new[] { StringTable.Text649(), StringTable.Text075(), StringTable.Text705(), StringTable.Text706(), StringTable.Text707(), StringTable.Text708() });
        var spec = target.Groups[StringTable.Text709()].Value;
        int limit = 50;
        // The row limit defaults to 50 and a parsed value is clamped to 1..5000. For example,
        // 10000 becomes 5000 and 0 becomes 1.
        if (target.Groups[StringTable.Text624()].Success && int.TryParse(target.Groups[StringTable.Text624()].Value, out var lv)) limit = Math.Clamp(lv, 1, 5000);
        // The split happens only at the first dot. "shop.orders" reads collection orders in
        // database shop, and "a.b.c" reads collection "b.c" in database a.
        var parts = spec.Split('.', 2);
        string dbn, coll;
        if (parts.Length == 2) { dbn = parts[0]; coll = parts[1]; }
        else { dbn = ConfigReader.GetFirstValue(values, ["database"]) ?? "_system"; coll = spec; }
        // The collection name is placed directly into the AQL text, unlike the bind variable used
        // in ListColumnsAsync.
        var aql = $"FOR d IN {coll} LIMIT {limit} RETURN d";
        return await ExecuteAqlAsync(http, dbn, aql);
    }

    public string GetSampleQuery(TableInfo table)
    {
        // A null table falls back to a fixed sample. Otherwise, the table's Schema and Name are
        // placed between fixed text fragments.
        if (table is not null) return $"{StringTable.Text063()}{table.Schema}{StringTable.Text077()}{table.Name}{StringTable.Text074()}";
        return StringTable.Text078();
    }

    /// <summary>
    /// The returned Values dictionary carries the parsed settings, such as "database", for callers.
    /// 8529, ArangoDB's standard port, is passed to BuildBaseUrl.
    /// </summary>
    private static (HttpClient Http, Dictionary<string, string> Values, string BaseUrl) CreateClient(string cs)
    {
        var v = ConfigReader.ParseSettings(cs);
        var baseUrl = ConfigReader.BuildBaseUrl(v, 8529);
        return (JsonFetcher.CreateClient(v, baseUrl), v, baseUrl);
    }

    private static async Task<DataTable> ExecuteAqlAsync(HttpClient http, string db, string aql)
    {
        try
        {
            // Only the result array of this one response is read, so at most the first batch, up
            // to the requested 1000 rows, reaches the table.
            var body = JsonSerializer.Serialize(new { query = aql, batchSize = 1000 });
            var jsonPath = "/_db/" + Uri.EscapeDataString(db) + "/_api/cursor";
            using var response = await http.PostAsync(jsonPath, new StringContent(body, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!doc.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array) return DataTableBuilder.FromLines(new[] { "Empty result" });
            var objs = new List<JsonElement>();
            var scalars = new List<object?>();
            // Objects and non-object values are collected separately.
            foreach (var item in result.EnumerateArray()) { if (item.ValueKind == JsonValueKind.Object) objs.Add(item); else scalars.Add(DataTableBuilder.ToObjectValue(item)); }
            // If any object is present, the table is built from the objects alone and scalar
            // values are dropped. For example, [1, {"a":2}] yields one row from the object.
            if (objs.Count > 0) return DataTableBuilder.FromDictionaries("result", objs, 200);
            var dt = new DataTable("result");
            dt.Columns.Add("value", typeof(object));
            // With no objects, each scalar becomes a row in a single "value" column, with JSON
            // null stored as DBNull. For example, [1,2] gives two rows.
            foreach (var s in scalars) dt.Rows.Add(s ?? DBNull.Value);
            return dt;
        }
        catch (Exception ex) { return DataTableBuilder.FromLines(new[] { StringTable.Text713() + ex.GetType().Name, ex.Message }); }
    }
}
