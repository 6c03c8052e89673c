/*
 * Adapts MongoDB to the explorer's connector contract: it recognizes MongoDB connection strings,
 * checks that a server answers, lists every database's collections as tables, infers columns by
 * sampling documents, and runs a small command language. Each call resolves its connection string
 * through ResolveMongoUrl, then CreateClient or GetDatabase build a new client with 5-second
 * timeouts; no state is kept between calls. QueryAsync accepts listDatabaseNames(),
 * listCollectionNames() or db.[database.]collection.find(filter, projection).limit(n). ParseFind
 * and ParseFindArguments parse the find form, and ToDataTable with ConvertBsonValue flattens the
 * results into a DataTable. Failures are handled in three ways: TestConnectionAsync throws a
 * wrapped exception, the listing methods return empty lists, and QueryAsync returns a message
 * table.
 */
using System.Data;
using System.Text.RegularExpressions;
using DataSourceExplorer.Contracts;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace DataSourceExplorer.Plugin.MongoDb;

public sealed class MongoDbConnector : IDataSourceConnector
{
    public string Name => "DataSourceExplorer.Plugin.MongoDb";

    public bool CanHandle(DataSourceType type, string connectionString)
    {
        if (type != DataSourceType.MongoDb) return false;
        if (string.IsNullOrWhiteSpace(connectionString)) return false;

        var trimmed = connectionString.Trim();
        return trimmed.StartsWith("mongodb://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("mongodb+srv://", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("MongoConnectionString=", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("Database=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either returns true or throws; any driver failure, including a server-selection timeout,
    /// becomes an InvalidOperationException whose message is prefixed and whose inner exception is
    /// the original.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        try
        {
            var client = CreateClient(connectionString);
            // Listing database names needs a server round trip, so this call is what actually
            // proves the connection; moving the cursor once reads the first batch.
            using var cursor = await client.ListDatabaseNamesAsync();
            await cursor.MoveNextAsync();
            return true;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("MongoDB 连接失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reports every collection of every visible database, with Schema holding the database name,
    /// sorted case-insensitively by database and then by collection; any exception discards the
    /// rows already collected and yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        try
        {
            var client = CreateClient(connectionString);
            using var dbCursor = await client.ListDatabaseNamesAsync();
            var dbNames = await dbCursor.ToListAsync();

            var result = new List<TableInfo>();
            foreach (var dbName in dbNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                var db = client.GetDatabase(dbName);
                using var collectionCursor = await db.ListCollectionNamesAsync();
                var collectionNames = await collectionCursor.ToListAsync();

                result.AddRange(collectionNames
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Select(name => new TableInfo
                    {
                        Schema = dbName,
                        Name = name,
                        Kind = "Collection"
                    }));
            }

            return result;
        }
        catch
        {
            return Array.Empty<TableInfo>();
        }
    }

    /// <summary>
    /// Infers columns from at most 50 unfiltered documents; a blank table.Schema falls back to the
    /// database named in the connection string, or "admin".
    /// </summary>
    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        try
        {
            var database = GetDatabase(connectionString, string.IsNullOrWhiteSpace(table.Schema) ? null : table.Schema);
            var collection = database.GetCollection<BsonDocument>(table.Name);
            var documents = await collection.Find(Builders<BsonDocument>.Filter.Empty).Limit(50).ToListAsync();
            // _id is seeded so it is listed even when the sample is empty; its zero ObjectId count
            // makes "ObjectId" the reported type unless sampled _id values of another type
            // outnumber it.
            var stats = new Dictionary<string, FieldStats>(StringComparer.OrdinalIgnoreCase)
            {
                ["_id"] = new FieldStats { PresentCount = 0, TypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["ObjectId"] = 0 } }
            };

            foreach (var document in documents)
            {
                foreach (var element in document.Elements)
                {
                    var name = element.Name;
                    // The dictionary's comparer is case-insensitive, so "Name" and "name" merge
                    // into one entry under the spelling seen first.
                    if (!stats.TryGetValue(name, out var fieldStats))
                    {
                        fieldStats = new FieldStats();
                        stats[name] = fieldStats;
                    }

                    // BSON null counts toward the type tally as "null" but not as presence, so a
                    // field that is null in every sampled document gets DataType "null" and is
                    // nullable.
                    if (!element.Value.IsBsonNull) fieldStats.PresentCount++;
                    var bsonTypeName = GetBsonTypeName(element.Value);
                    fieldStats.TypeCounts[bsonTypeName] = fieldStats.TypeCounts.TryGetValue(bsonTypeName, out var count) ? count + 1 : 1;
                }
            }

            var orderedFields = stats
                .OrderBy(pair => pair.Key.Equals("_id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var columns = new List<ColumnInfo>(orderedFields.Count);
            for (var index = 0; index < orderedFields.Count; index++)
            {
                var fieldName = orderedFields[index].Key;
                var fieldStats = orderedFields[index].Value;
                // The most frequent type wins; for example, 30 int values and 20 string values
                // give "int".
                var clrType = fieldStats.TypeCounts.Count == 0
                    ? "mixed"
                    : fieldStats.TypeCounts.OrderByDescending(pair => pair.Value).First().Key;

                // _id is never nullable. Any other field is nullable when the sample is empty or
                // the field is missing or BSON null in at least one sampled document.
                var isNullable = documents.Count == 0 ||
                                 fieldStats.PresentCount < documents.Count ||
                                 fieldName.Equals("_id", StringComparison.OrdinalIgnoreCase)
                    ? !fieldName.Equals("_id", StringComparison.OrdinalIgnoreCase)
                    : false;

                // Ordinal is 1-based and follows the _id-first, then alphabetical order built
                // above.
                columns.Add(new ColumnInfo
                {
                    Name = fieldName,
                    Ordinal = index + 1,
                    DataType = clrType,
                    IsNullable = isNullable,
                    IsPrimaryKey = fieldName.Equals("_id", StringComparison.OrdinalIgnoreCase)
                });
            }

            return columns;
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    /// <summary>
    /// Never throws: empty input returns the guidance rows, unknown commands return the
    /// supported-syntax rows, and any exception becomes an error table.
    /// </summary>
    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        try
        {
            // Stripping trailing semicolons lets "listDatabaseNames();" match the anchored
            // patterns below.
            var text = (sql ?? string.Empty).Trim().TrimEnd(';');
            if (text.Length == 0)
            {
                return BuildMessageTable("指引", "用 listDatabaseNames() 查看所有数据库", "用 listCollectionNames() 查看当前数据库集合", "用 db.collection.find({ qty: { $gt: 10 } }, { name: 1 }).limit(20) 查询");
            }

            // The whole text must be the command, case-insensitive, with optional whitespace
            // before and inside the parentheses.
            if (Regex.IsMatch(text, @"^listDatabaseNames\s*\(\s*\)$", RegexOptions.IgnoreCase))
            {
                var client = CreateClient(connectionString);
                using var cursor = await client.ListDatabaseNamesAsync();
                var names = await cursor.ToListAsync();
                var table = new DataTable("databases");
                table.Columns.Add("database", typeof(string));
                foreach (var name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    table.Rows.Add(name);
                }

                return table;
            }

            if (Regex.IsMatch(text, @"^listCollectionNames\s*\(\s*\)$", RegexOptions.IgnoreCase))
            {
                // This command has no database argument; it uses the connection string's database,
                // or "admin" when none is given.
                var database = GetDatabase(connectionString);
                using var cursor = await database.ListCollectionNamesAsync();
                var names = await cursor.ToListAsync();
                var table = new DataTable("collections");
                table.Columns.Add("collection", typeof(string));
                foreach (var name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    table.Rows.Add(name);
                }

                return table;
            }

            var matches = ParseFind(text);
            if (!matches.HasValue)
            {
                return BuildMessageTable("说明", "仅支持 listDatabaseNames()", "仅支持 listCollectionNames()", "仅支持 db.collection.find({}...)", "可选 .limit(n)，最多 5000");
            }

            // limit is already clamped to 1–5000 by ParseFind, and databaseName is null when the
            // command named only a collection.
            var (databaseName, collectionName, limit, arguments) = matches.Value;
            var targetDatabase = GetDatabase(connectionString, databaseName);
            var collection = targetDatabase.GetCollection<BsonDocument>(collectionName);
            // The parsed database, collection, limit, filter and optional projection are applied.
            var (filter, projection) = ParseFindArguments(arguments);
            var query = collection.Find(filter);
            if (projection != null) query = query.Project<BsonDocument>(projection);
            var documents = await query.Limit(limit).ToListAsync();
            return ToDataTable(collectionName, documents);
        }
        catch (Exception ex)
        {
            // BuildMessageTable skips blank lines, so an exception with an empty message yields
            // only the type-name row.
            return BuildMessageTable("错误: " + ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Builds text that ParseFind accepts, such as "db.shop.orders.find({ }).limit(50)" for Schema
    /// "shop" and Name "orders"; this holds only when both names fit ParseFind's identifier
    /// pattern.
    /// </summary>
    public string GetSampleQuery(TableInfo table)
    {
        if (table is null) return "listDatabaseNames()";
        if (!string.IsNullOrWhiteSpace(table.Schema))
        {
            return $"db.{table.Schema}.{table.Name}.find({{ }}).limit(50)";
        }

        return $"db.{table.Name}.find({{ }}).limit(50)";
    }

    /// <summary>
    /// A fresh client is built per call; the 5-second server-selection and connect timeouts make
    /// unreachable hosts fail quickly instead of waiting for the driver's defaults.
    /// </summary>
    private static MongoClient CreateClient(string connectionString)
    {
        var uri = ResolveMongoUrl(connectionString);
        var settings = MongoClientSettings.FromConnectionString(uri);
        settings.ServerSelectionTimeout = TimeSpan.FromSeconds(5);
        settings.ConnectTimeout = TimeSpan.FromSeconds(5);
        return new MongoClient(settings);
    }

    private static IMongoDatabase GetDatabase(string connectionString, string? fallbackDatabase = null)
    {
        var uri = ResolveMongoUrl(connectionString);
        var client = CreateClient(connectionString);
        var mongoUrl = new MongoUrl(uri);
        var dbName = !string.IsNullOrWhiteSpace(fallbackDatabase) ? fallbackDatabase : mongoUrl.DatabaseName;
        if (string.IsNullOrWhiteSpace(dbName))
        {
            dbName = "admin";
        }

        return client.GetDatabase(dbName);
    }

    private static string ResolveMongoUrl(string connectionString)
    {
        var trimmed = (connectionString ?? string.Empty).Trim();
        if (trimmed.StartsWith("mongodb://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("mongodb+srv://", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var configuredUri = GetValue(trimmed, "MongoConnectionString");
        if (!string.IsNullOrWhiteSpace(configuredUri))
        {
            return configuredUri;
        }

        var host = GetValue(trimmed, "Host") ?? GetValue(trimmed, "DataSource") ?? "localhost";
        var port = GetValue(trimmed, "Port") ?? "27017";
        var database = GetValue(trimmed, "Database");
        // User aliases are tried in this order, and the first one present wins.
        var user = GetValue(trimmed, "User") ?? GetValue(trimmed, "Username") ?? GetValue(trimmed, "UserId") ?? GetValue(trimmed, "Uid");
        var password = GetValue(trimmed, "Password");

        var auth = string.Empty;
        if (!string.IsNullOrWhiteSpace(user))
        {
            // A password is added only when a user is set; "Password=" with no value still yields
            // "user:@" because an empty value is not null.
            auth = $"{Uri.EscapeDataString(user)}{(password is null ? string.Empty : ":" + Uri.EscapeDataString(password))}@";
        }

        var dbPart = !string.IsNullOrWhiteSpace(database) ? "/" + Uri.EscapeDataString(database) : string.Empty;
        return $"mongodb://{auth}{host}:{port}{dbPart}";
    }

    private static string? GetValue(string connectionString, string key)
    {
        foreach (var segment in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var idx = segment.IndexOf('=');
            if (idx <= 0) continue;
            var k = segment.Substring(0, idx).Trim();
            if (k.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return segment.Substring(idx + 1).Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Wraps the argument text in brackets and parses it as a BSON array, so "{ qty: { $gt: 10 } },
    /// { name: 1 }" yields a filter and a projection; extra elements are ignored, and a
    /// non-document element throws, which QueryAsync reports as an error table.
    /// </summary>
    private static (BsonDocument Filter, BsonDocument? Projection) ParseFindArguments(string args)
    {
        if (args.Length == 0) return (new BsonDocument(), null);
        var parts = BsonSerializer.Deserialize<BsonArray>("[" + args + "]");
        var filter = parts.Count > 0 ? parts[0].AsBsonDocument : new BsonDocument();
        var projection = parts.Count > 1 ? parts[1].AsBsonDocument : null;
        return (filter, projection);
    }

    /// <summary>
    /// Matches "db." followed by one or two identifiers (a letter or underscore, then word
    /// characters or hyphens), then find(...) and an optional .limit(n). With two identifiers the
    /// first is the database: "db.shop.orders.find({}).limit(20)" gives ("shop", "orders", 20,
    /// "{}"). The args group is greedy, so it spans from the first '{' to the last '}'.
    /// </summary>
    private static (string? Database, string Collection, int Limit, string Arguments)? ParseFind(string text)
    {
        var pattern = @"^db\.(?<collection>[A-Za-z_][\w-]*(?:\.[A-Za-z_][\w-]*)?)\.find\s*\(\s*(?<args>\{[\s\S]*\})?\s*\)(?:\.limit\s*\(\s*(?<limit>\d+)\s*\))?\s*$";
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        if (!match.Success) return null;

        var collectionName = match.Groups["collection"].Value;
        var limit = 50;
        if (match.Groups["limit"].Success && int.TryParse(match.Groups["limit"].Value, out var parsedLimit))
        {
            // limit(0) becomes 1 and limit(9000) becomes 5000; a digit string too long for int
            // leaves the default of 50.
            limit = Math.Clamp(parsedLimit, 1, 5000);
        }

        var parts = collectionName.Split('.', 2, StringSplitOptions.None);
        if (parts.Length == 2)
        {
            return (parts[0], parts[1], limit, match.Groups["args"].Value);
        }

        return (null, collectionName, limit, match.Groups["args"].Value);
    }

    /// <summary>
    /// The columns are the union of field names in first-seen order, de-duplicated
    /// case-insensitively and capped at 200, then reordered with _id first and the rest
    /// alphabetical; every column is typed object.
    /// </summary>
    private static DataTable ToDataTable(string tableName, List<BsonDocument> documents)
    {
        var table = new DataTable(tableName);
        var columns = new List<string>();
        foreach (var document in documents)
        {
            foreach (var element in document.Elements)
            {
                // Fields first seen after the 200th distinct name are left out of every row; the
                // outer check stops the scan of later documents.
                if (columns.Count >= 200) break;
                if (columns.Contains(element.Name, StringComparer.OrdinalIgnoreCase)) continue;
                columns.Add(element.Name);
            }

            if (columns.Count >= 200) break;
        }

        columns = columns
            .OrderBy(name => name.Equals("_id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var column in columns)
        {
            table.Columns.Add(column, typeof(object));
        }

        foreach (var document in documents)
        {
            var row = table.NewRow();
            foreach (var column in columns)
            {
                if (!document.TryGetValue(column, out var value))
                {
                    row[column] = DBNull.Value;
                    continue;
                }

                // Both missing fields and BSON nulls end up as DBNull, so the two cases look the
                // same in the result.
                row[column] = ConvertBsonValue(value) ?? DBNull.Value;
            }

            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// ObjectId becomes its string form, DateTime becomes a UTC DateTime, nested documents and
    /// arrays become JSON text, and any other type falls back to ToString().
    /// </summary>
    private static object? ConvertBsonValue(BsonValue value)
    {
        if (value == null || value.IsBsonNull) return null;

        return value.BsonType switch
        {
            BsonType.ObjectId => value.AsObjectId.ToString(),
            BsonType.String => value.AsString,
            BsonType.Boolean => value.AsBoolean,
            BsonType.Int32 => value.AsInt32,
            BsonType.Int64 => value.AsInt64,
            BsonType.Double => value.AsDouble,
            BsonType.Decimal128 => (decimal)value.AsDecimal128,
            BsonType.DateTime => value.ToUniversalTime(),
            BsonType.Document => value.AsBsonDocument.ToJson(),
            BsonType.Array => value.AsBsonArray.ToJson(),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Produces the type names that ListColumnsAsync tallies and reports as DataType; types not
    /// listed use the BsonType enum name, such as "Binary".
    /// </summary>
    private static string GetBsonTypeName(BsonValue? value)
    {
        if (value == null || value.IsBsonNull) return "null";

        return value.BsonType switch
        {
            BsonType.ObjectId => "ObjectId",
            BsonType.String => "string",
            BsonType.Boolean => "bool",
            BsonType.Int32 => "int",
            BsonType.Int64 => "long",
            BsonType.Double => "double",
            BsonType.Decimal128 => "decimal",
            BsonType.DateTime => "datetime",
            BsonType.Document => "document",
            BsonType.Array => "array",
            _ => value.BsonType.ToString()
        };
    }

    /// <summary>
    /// Builds one string column with one row per non-blank line, in argument order, so guidance,
    /// syntax help and errors all reach the caller as an ordinary table.
    /// </summary>
    private static DataTable BuildMessageTable(params string[] lines)
    {
        var table = new DataTable("消息");
        table.Columns.Add("消息", typeof(string));
        foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            table.Rows.Add(line);
        }

        return table;
    }

    /// <summary>
    /// Holds one field's sample tally: PresentCount counts documents where the field exists and is
    /// not BSON null, and TypeCounts counts each observed type name, including "null".
    /// </summary>
    private sealed class FieldStats
    {
        public int PresentCount { get; set; }
        public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
