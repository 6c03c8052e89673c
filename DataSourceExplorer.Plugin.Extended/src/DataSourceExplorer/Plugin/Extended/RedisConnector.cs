/*
 * Exposes a Redis server as one read-only "keys" table. Connection settings become client options,
 * and a query of the form KEYS pattern [LIMIT n] is matched by a regex and run as a key scan on
 * the first endpoint. Each key becomes a row with its type, remaining TTL and value as text or
 * JSON. Every test or query opens its own multiplexer and disposes it, so nothing is shared
 * between calls.
 */
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using StackExchange.Redis;
using ConnectionStrings;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

public sealed class RedisConnector : IDataSourceConnector
{
    public string Name => "Redis";
    public bool CanHandle(DataSourceType type, string connectionString) => type == DataSourceType.Redis && !string.IsNullOrWhiteSpace(connectionString);

    private static ConfigurationOptions Parse(string raw)
    {
        var settings = ConfigReader.ParseSettings(raw);
        var cs = ConfigReader.GetFirstValue(settings, "connectionstring");
        if (!string.IsNullOrWhiteSpace(cs) && cs.StartsWith("redis://", StringComparison.OrdinalIgnoreCase))
            return ConfigurationOptions.Parse(cs);

        var host = ConfigReader.GetFirstValue(settings, "server", "host") ?? "localhost";
        var port = ConfigReader.GetIntValue(settings, 6379, "port");
        var password = ConfigReader.GetFirstValue(settings, "password");
        var db = ConfigReader.GetIntValue(settings, 0, "database", "db");
        var options = new ConfigurationOptions { AbortOnConnectFail = false, ConnectTimeout = 5_000, SyncTimeout = 5_000, DefaultDatabase = db };
        options.EndPoints.Add(host, port);
        if (!string.IsNullOrWhiteSpace(password)) options.Password = password;
        return options;
    }

    /// <summary>
    /// Returns true only after a ping completes. A connect or ping failure surfaces as an
    /// exception, not as false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        using var redis = await ConnectionMultiplexer.ConnectAsync(Parse(connectionString));
        await redis.GetDatabase().PingAsync();
        return true;
    }

    /// <summary>
    /// The table list is fixed and is not read from the server.
    /// </summary>
    public Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString) => Task.FromResult<IReadOnlyList<TableInfo>>([
        new TableInfo { Name = "keys", Schema = "db0", Kind = "Redis keys" }
    ]);

    public Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table) => Task.FromResult<IReadOnlyList<ColumnInfo>>([
        new ColumnInfo { Name = "key", Ordinal = 1, DataType = "string", IsNullable = false },
        new ColumnInfo { Name = "type", Ordinal = 2, DataType = "string", IsNullable = true },
        new ColumnInfo { Name = "ttlSeconds", Ordinal = 3, DataType = "long", IsNullable = true },
        new ColumnInfo { Name = "value", Ordinal = 4, DataType = "object", IsNullable = true }
    ]);

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        // A null, empty or semicolon-only query falls back to KEYS *. For example, "keys user:*
        // limit 10;" becomes pattern user:* with limit 10.
        var text = (sql ?? "KEYS *").Trim().TrimEnd(';');
        if (text.Length == 0) text = "KEYS *";

        // The pattern is * or a run without whitespace, semicolons or quotes, and matching ignores
        // case.
        var match = Regex.Match(text, @"^KEYS\s*(\*|[^\s;'\""]+)\s*(?:LIMIT\s+(\d+))?$", RegexOptions.IgnoreCase);
        if (!match.Success) return DataTableBuilder.FromLines(new[] { "Redis query not supported", "Supported Redis query: KEYS *" });

        var limit = 50;
        // The default limit is 50, and a given limit is clamped to 1..5000, so LIMIT 0 gives 1. A
        // number too large for int fails to parse and leaves 50.
        if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var parsedLimit)) limit = Math.Clamp(parsedLimit, 1, 5000);

        var options = Parse(connectionString);
        using var redis = await ConnectionMultiplexer.ConnectAsync(options);
        var db = options.DefaultDatabase ?? 0;
        var database = redis.GetDatabase(db);
        var endpoint = redis.GetEndPoints().FirstOrDefault();
        if (endpoint == null) return DataTableBuilder.FromLines(new[] { "Redis has no reachable endpoint" });
        var server = redis.GetServer(endpoint);

        var rows = new DataTable("keys");
        rows.Columns.Add("key", typeof(string));
        rows.Columns.Add("type", typeof(string));
        rows.Columns.Add("ttlSeconds", typeof(long));
        rows.Columns.Add("value", typeof(string));

        // Pages hold at most 250 keys, and Take stops after limit keys. With LIMIT 1000, that
        // means four pages of 250.
        foreach (var key in server.Keys(db, match.Groups[1].Value, pageSize: Math.Min(limit, 250)).Take(limit))
        {
            var keyText = key.ToString();
            var type = await database.KeyTypeAsync(key);
            var ttl = await database.KeyTimeToLiveAsync(key);
            // A null TTL (no expiry) is stored as DBNull. Negative values become 0, and fractional
            // seconds are truncated.
            object ttlSeconds = ttl == null ? DBNull.Value : (long)Math.Max(0, ttl.Value.TotalSeconds);
            // Hashes become a JSON object, lists and sets JSON arrays, and sorted sets an array of
            // value/score objects in rank order.
            string value = type switch
            {
                RedisType.String => (await database.StringGetAsync(key)).ToString(),
                RedisType.Hash => JsonSerializer.Serialize((await database.HashGetAllAsync(key)).ToDictionary(x => x.Name.ToString(), x => (object)x.Value.ToString())),
                RedisType.List => JsonSerializer.Serialize((await database.ListRangeAsync(key)).Select(x => x.ToString()).ToArray()),
                RedisType.Set => JsonSerializer.Serialize((await database.SetMembersAsync(key)).Select(x => x.ToString()).ToArray()),
                RedisType.SortedSet => JsonSerializer.Serialize((await database.SortedSetRangeByRankWithScoresAsync(key)).Select(x => new Dictionary<string, object> { ["value"] = x.Element.ToString(), ["score"] = x.Score }).ToList()),
                _ => $"<{type}>"
            };
            rows.Rows.Add(keyText, type.ToString(), ttlSeconds, value);
        }

        return rows;
    }

    public string GetSampleQuery(TableInfo table) => "KEYS * LIMIT 100";
}
