/*
 * Exposes a Cosmos DB account through the explorer's connector contract. Databases appear as
 * schemas and containers as tables, and columns are inferred by sampling documents. Each public
 * call builds its own CosmosClient from the connection string with BuildClient and disposes it
 * when done, so calls share no state. QueryAsync handles two "show" commands and one SELECT shape:
 * regexes pull out the path and the optional WHERE and LIMIT, SampleDocumentsAsync reads the
 * documents, and DataTableBuilder turns them into a table. Listing and query errors are caught and
 * come back as empty lists or message tables.
 */
using System.Data;
using System.Text.Json;
using App.StringTables;
using ConnectionStrings;
using DataSourceExplorer.Contracts;
using Microsoft.Azure.Cosmos;

namespace DataSourceExplorer.Plugin.Extended;

/// <summary>
/// Azure Cosmos DB connector. Enumerates databases as schemas and containers as tables,
/// and supports a minimal <c>SELECT value * FROM [db.]container</c> query with an optional
/// row limit. Documents return as projected rows.
/// </summary>
public sealed class CosmosDbConnector : IDataSourceConnector
{
    public string Name => "Cosmos DB (with Text Search Support)";

    /// <summary>
    /// Only the connector type and the presence of non-blank text are checked. The connection
    /// string's contents are not validated until a client is built.
    /// </summary>
    public bool CanHandle(DataSourceType type, string connectionString) =>
        type is DataSourceType.CosmosDb && !string.IsNullOrWhiteSpace(connectionString);

    private static CosmosClient BuildClient(string cs, out string? defaultDb)
    {
        var kv = ConfigReader.ParseSettings(cs);
        var uri = ConfigReader.GetFirstValue(kv, new[] { "AccountUri", "Uri" })
                  ?? "https://localhost:8081";
        var key = ConfigReader.GetFirstValue(kv, new[] { "AccountKey", "Key" })
                  ?? StringTable.Text033();
        defaultDb = ConfigReader.GetFirstValue(kv, new[] { "Database" });
        var options = new CosmosClientOptions
        {
            ConnectionMode = ConnectionMode.Gateway,
            RequestTimeout = TimeSpan.FromSeconds(10)
        };
        return new CosmosClient(uri, key, options);
    }

    /// <summary>
    /// Reads up to <paramref name="sampleSize"/> documents from a container as raw
    /// JSON elements. Used by <see cref="ListColumnsAsync"/> because Cosmos documents are
    /// schemaless — the "columns" of a container are derived from data.
    /// </summary>
    private static async Task<List<JsonElement>> SampleDocumentsAsync(
        Container c, int sampleSize, string? where = null)
    {
        var res = new List<JsonElement>();
        // Math.Max keeps TOP at 1 or more. A sampleSize of 0 still returns an empty list, because
        // the loop condition 0 < 0 fails before any page is read. The where text is appended
        // exactly as given.
        var qd = new QueryDefinition($"SELECT TOP {Math.Max(1, sampleSize)} * FROM c" +
                                     (where is null ? "" : $" WHERE {where}"));
        // Page size is capped at 100. For example, sampleSize 250 gives MaxItemCount 100, so up to
        // three pages are read until 250 elements are collected.
        using var iter = c.GetItemQueryStreamIterator(qd, null, new QueryRequestOptions
        {
            MaxItemCount = Math.Min(100, Math.Max(1, sampleSize))
        });
        while (iter.HasMoreResults && res.Count < sampleSize)
        {
            using var page = await iter.ReadNextAsync();
            // The stream iterator reports failures through the response status rather than by
            // throwing, so the status is checked before the body is parsed.
            if (!page.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Cosmos returned {(int)page.StatusCode}: {page.ErrorMessage}");
            using var content = page.Content;
            using var doc = await JsonDocument.ParseAsync(content);
            var items = doc.RootElement;
            // Three body shapes are accepted: a bare array, an object with a "Documents" array, or
            // an object with a "Data" array. Any other shape adds nothing for that page. Clone is
            // required because each element belongs to a JsonDocument that is disposed at the end
            // of the loop pass.
            if (items.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in items.EnumerateArray())
                {
                    res.Add(el.Clone());
                    if (res.Count >= sampleSize) break;
                }
            }
            else if (items.ValueKind == JsonValueKind.Object &&
                     items.TryGetProperty("Documents", out var docs) &&
                     docs.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in docs.EnumerateArray())
                {
                    res.Add(el.Clone());
                    if (res.Count >= sampleSize) break;
                }
            }
            else if (items.ValueKind == JsonValueKind.Object &&
                     items.TryGetProperty("Data", out var data) &&
                     data.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in data.EnumerateArray())
                {
                    res.Add(el.Clone());
                    if (res.Count >= sampleSize) break;
                }
            }
        }
        return res;
    }

    /// <summary>
    /// This returns true whenever account metadata can be read. Unlike the listing methods, it lets
    /// exceptions from the client reach the caller.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        using var client = BuildClient(connectionString, out _);
        var account = await client.ReadAccountAsync();
        return account is not null;
    }

    /// <summary>
    /// Pages through every database and, within each one, every container, producing one row per
    /// container with the database id as Schema.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            using var client = BuildClient(connectionString, out _);
            var rows = new List<TableInfo>();
            using var dbIterator = client.GetDatabaseQueryIterator<DatabaseProperties>();
            while (dbIterator.HasMoreResults)
            {
                var dbPage = await dbIterator.ReadNextAsync();
                foreach (var db in dbPage)
                {
                    var dbName = db.Id;
                    var database = client.GetDatabase(dbName);
                    using var contIterator = database.GetContainerQueryIterator<ContainerProperties>();
                    while (contIterator.HasMoreResults)
                    {
                        var contPage = await contIterator.ReadNextAsync();
                        foreach (var c in contPage)
                        {
                            rows.Add(new TableInfo
                            {
                                Schema = dbName,
                                Name = c.Id,
                                Kind = "container"
                            });
                        }
                    }
                }
            }
            // Results are sorted case-insensitively by database, then by container, regardless of
            // the order the service returned them in.
            return rows
                .OrderBy(r => r.Schema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any failure drops rows already collected. An empty result can therefore mean either
            // no containers or an error.
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// Cosmos has no fixed schema — columns are the union of property names across a
    /// small sample of documents (by query). This mirrors what <see cref="QueryAsync"/>
    /// returns for a matched container path.
    /// </summary>
    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            using var client = BuildClient(connectionString, out _);
            // Schema and Name are read as the database id and container id, matching the rows
            // ListTablesAsync produces.
            var container = client.GetContainer(table.Schema, table.Name);
            // Small flat sample; Cosmos container default query via stream iterator.
            var sample = await SampleDocumentsAsync(container, 50);
            if (sample.Count == 0) return Array.Empty<ColumnInfo>();

            // Union of top-level property names across the sample, counting the
            // observed JSON value kinds and the occurrences per name.
            var kinds = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            // Despite its name, nonNull counts every document that has the property, including
            // those where the value is JSON null.
            var nonNull = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in sample)
            {
                // Non-object documents are skipped here but still count in sample.Count. One such
                // document in a sample of 50 therefore makes every column nullable.
                if (doc.ValueKind != JsonValueKind.Object) continue;
                foreach (var prop in doc.EnumerateObject())
                {
                    nonNull[prop.Name] = nonNull.TryGetValue(prop.Name, out var n) ? n + 1 : 1;
                    var kind = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => "String",
                        JsonValueKind.Number => "Number",
                        JsonValueKind.True or JsonValueKind.False => "Boolean",
                        JsonValueKind.Null => "Null",
                        JsonValueKind.Object => "Object",
                        JsonValueKind.Array => "Array",
                        _ => "Unknown"
                    };
                    if (!kinds.TryGetValue(prop.Name, out var m))
                    {
                        m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        kinds[prop.Name] = m;
                    }
                    m[kind] = m.TryGetValue(kind, out var c2) ? c2 + 1 : 1;
                }
            }

            // Cosmos containers have no stable tabular schema, so Ordinal is
            // synthesized from the sorted property order ("id" first, then by name;
            // 1-based positions within the inferred shape).
            var names = kinds.Keys
                .OrderBy(k => k.Equals("id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var res = new List<ColumnInfo>();
            // Ordinals follow the sorted name list. For example, properties "name", "age" and "id"
            // get id=1, age=2, name=3.
            for (var i = 0; i < names.Count; i++)
            {
                var name = names[i];
                // Dominant observed kind, falling back to first seen if tied.
                var dominant = kinds[name].OrderByDescending(kc => kc.Value).FirstOrDefault().Key ?? "Unknown";
                var seen = nonNull.TryGetValue(name, out var nnCount) ? nnCount : 0;
                // IsNullable is true when the property is missing from any sampled document. For
                // example, present in 48 of 50 documents gives true. Only "id", in any casing, is
                // marked as primary key.
                res.Add(new ColumnInfo
                {
                    Name = name,
                    Ordinal = i + 1,
                    DataType = dominant,
                    IsNullable = seen < sample.Count,
                    IsPrimaryKey = name.Equals("id", StringComparison.OrdinalIgnoreCase)
                });
            }
            return res;
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // Null input is replaced by StringTable.Text033() before trimming. All trailing semicolons
        // are removed, so "show tables;;" becomes "show tables".
        var trimmed = (sql ?? StringTable.Text033()).Trim().TrimEnd(';');
        if (trimmed.Length == 0)
        {
            // Empty input returns usage lines instead of contacting the service.
            return DataTableBuilder.FromLines(new[]
            {
                "Empty query",
                "Cosmos: SELECT value * FROM [DatabaseId.]ContainerId [WHERE …] [LIMIT n]",
                "SELECT value * FROM Items",
                "show databases|tables"
            });
        }

        // The pattern must match the whole text, so extra words fall through to the SELECT parser.
        // The result has one "schema" row per database id.
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^show\s+databases$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            try
            {
                using var client2 = BuildClient(connectionString, out _);
                var notDbs = new DataTable("databases");
                notDbs.Columns.Add("schema", typeof(string));
                using var iter = client2.GetDatabaseQueryIterator<DatabaseProperties>();
                while (iter.HasMoreResults)
                {
                    var page = await iter.ReadNextAsync();
                    foreach (var database in page) notDbs.Rows.Add(database.Id);
                }
                return notDbs;
            }
            catch (Exception ex)
            {
                // Errors are reported as a two-line table holding the exception type and message.
                return DataTableBuilder.FromLines(new[] { $"Error: {ex.GetType().Name}", ex.Message });
            }
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^show\s+tables$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            // This reuses ListTablesAsync, so a failure yields an empty table with headers only
            // rather than an error message.
            var tables = await ListTablesAsync(connectionString);
            var tdb = new DataTable("schemas_tables");
            tdb.Columns.Add("schema", typeof(string));
            tdb.Columns.Add("name", typeof(string));
            foreach (var t in tables)
                tdb.Rows.Add(t.Schema, t.Name);
            return tdb;
        }

        // The path allows word characters, dots and hyphens. WHERE must come before LIMIT for both
        // groups to capture.
        var match = System.Text.RegularExpressions.Regex.Match(trimmed,
            @"(?is)select\s+(?:value\s+\*|\*)\s+from\s+(?<path>[\w\.\-]+)(?:\s+where\s+(?<where>.+?))?(?:\s+limit\s+(?<limit>\d+))?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (!match.Success)
        {
            // Any text that is neither a show command nor the supported SELECT shape returns the
            // usage hint.
            return DataTableBuilder.FromLines(new[]
            {
                "hint",
                "Cosmos: SELECT value * FROM [DatabaseId.]ContainerId [WHERE …] [LIMIT n]",
                "SELECT value * FROM Items",
                "show databases|tables"
            });
        }

        var cosmosPath = match.Groups["path"].Value;
        // The default is 25 rows. A LIMIT is clamped to 1..5000, so LIMIT 0 becomes 1 and LIMIT
        // 9000 becomes 5000. Digits beyond the int range fail TryParse and leave 25.
        var take = 25;
        if (match.Groups["limit"].Success && int.TryParse(match.Groups["limit"].Value, out var l))
            take = Math.Clamp(l, 1, 5000);

        string db;
        string container;
        // The path is split only at the first dot. For example, "shop.orders.v2" gives database
        // "shop" and container "orders.v2".
        var parts = cosmosPath.Split('.', 2);
        if (parts.Length == 2)
        {
            db = parts[0];
            container = parts[1];
        }
        else
        {
            // Without a dot, the database comes from the connection string's Database setting or
            // StringTable.Text033(). A blank result returns guidance instead of querying.
            var kv = ConfigReader.ParseSettings(connectionString);
            db = ConfigReader.GetFirstValue(kv, new[] { "Database" }) ?? StringTable.Text033();
            container = cosmosPath;
            if (string.IsNullOrWhiteSpace(db))
            {
                return DataTableBuilder.FromLines(new[] { "Use DatabaseId.ContainerId (or PATH=...DB=... in connection string)." });
            }
        }

        try
        {
            using var client = BuildClient(connectionString, out _);
            var c = client.GetContainer(db, container);
            // SampleDocumentsAsync aliases the container as c, so WHERE conditions must refer to
            // c, e.g. "WHERE c.status = 'open'".
            var docs = await SampleDocumentsAsync(c, take,
                match.Groups["where"].Success ? match.Groups["where"].Value : null);
            var flattened = new List<IDictionary<string, object?>>();
            foreach (var el in docs)
            {
                // Each object document becomes a case-insensitive map of its top-level properties
                // converted by ToObjectValue. Any other JSON value becomes a single "value" entry.
                if (el.ValueKind == JsonValueKind.Object)
                {
                    var rowMap = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var prop in el.EnumerateObject())
                        rowMap[prop.Name] = DataTableBuilder.ToObjectValue(prop.Value);
                    flattened.Add(rowMap);
                }
                else
                    flattened.Add(new Dictionary<string, object?> { ["value"] = DataTableBuilder.ToObjectValue(el) });
            }
            // The container id is used as the DataTable's name.
            return DataTableBuilder.FromDictionaries(container, flattened, 200);
        }
        catch (Exception ex)
        {
            return DataTableBuilder.FromLines(new[] { $"Error: {ex.GetType().Name}", ex.Message });
        }
    }

    /// <summary>
    /// This builds the same Schema.Name dot path that QueryAsync splits back into database and
    /// container. A null table falls back to the container "Items".
    /// </summary>
    public string GetSampleQuery(TableInfo table) =>
        table is not null
            ? $"SELECT value * FROM {table.Schema}.{table.Name}"
            : "SELECT value * FROM Items";
}
