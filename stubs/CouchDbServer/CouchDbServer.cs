// Stand-in for a CouchDB server, which Debian does not ship. It answers the HTTP requests that
// CouchDbConnector sends (GET /, /_all_dbs, /{db}/_all_docs, /{db}/{id} and POST /{db}/_find with a
// Mango selector) from the databases and documents the caller hands it; every answer is computed
// from that data.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DataSourceExplorer.StandIns;

public sealed class CouchDbServer : HttpStandIn
{
    private readonly SortedDictionary<string, SortedDictionary<string, JsonObject>> _databases = new(StringComparer.Ordinal);

    /// <summary>Each document needs an "_id"; its "_rev" is derived from its content.</summary>
    public CouchDbServer(IDictionary<string, IEnumerable<JsonObject>> databases)
    {
        foreach (var (name, documents) in databases)
        {
            var docs = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var document in documents)
            {
                var doc = (JsonObject)document.DeepClone();
                var hash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(doc.ToJsonString())));
                doc["_rev"] = "1-" + hash;
                docs[(string)doc["_id"]!] = doc;
            }
            _databases[name] = docs;
        }
    }

    protected override Task HandleAsync(HttpListenerContext context, string[] segments, string body)
    {
        var method = context.Request.HttpMethod;
        // The version is fixed text in this stub, whereas CouchDB reports its release number.
        if (segments.Length == 0) return WriteJsonAsync(context, 200, new { couchdb = "Welcome", version = "stand-in" });
        if (segments is ["_all_dbs"]) return WriteJsonAsync(context, 200, _databases.Keys);
        if (!_databases.TryGetValue(segments[0], out var docs)) return WriteJsonAsync(context, 404, new { error = "not_found", reason = "Database does not exist." });

        switch (segments)
        {
            case [_, "_all_docs"]:
                var rows = docs.Values.Select(d => new { id = (string)d["_id"]!, key = (string)d["_id"]!, value = new { rev = (string)d["_rev"]! } });
                return WriteJsonAsync(context, 200, new { total_rows = docs.Count, offset = 0, rows });
            case [_, "_find"] when method != "POST":
                return WriteJsonAsync(context, 405, new { error = "method_not_allowed", reason = "Only POST allowed" });
            case [_, "_find"]:
                return FindAsync(context, docs.Values, body);
            case [_, var id] when docs.TryGetValue(id, out var doc):
                return WriteAsync(context, 200, "application/json", doc.ToJsonString());
            default:
                return WriteJsonAsync(context, 404, new { error = "not_found", reason = "missing" });
        }
    }

    private static Task FindAsync(HttpListenerContext context, IEnumerable<JsonObject> documents, string body)
    {
        JsonObject request;
        try { request = JsonNode.Parse(body) as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { return WriteJsonAsync(context, 400, new { error = "bad_request", reason = "Request body must be a JSON object" }); }
        if (request["selector"] is not JsonObject selector) return WriteJsonAsync(context, 400, new { error = "missing_required_key", reason = "Missing required key: selector" });
        // Only selector and limit are read here, while CouchDB's _find also honours keys such as
        // fields, sort and skip.
        var limit = request["limit"]?.GetValue<int>() ?? 25;
        try
        {
            var docs = documents.Where(d => Matches(d, selector)).Take(limit).ToList();
            return WriteAsync(context, 200, "application/json", new JsonObject { ["docs"] = new JsonArray(docs.Select(d => (JsonNode)d.DeepClone()).ToArray()) }.ToJsonString());
        }
        catch (ArgumentException ex)
        {
            return WriteJsonAsync(context, 400, new { error = "invalid_operator", reason = ex.Message });
        }
    }

    /// <summary>Field conditions: a plain value means equality; an object holds $eq/$ne/$gt/$gte/$lt/$lte.</summary>
    private static bool Matches(JsonObject document, JsonObject selector) => selector.All(condition =>
    {
        var value = document[condition.Key];
        if (condition.Value is not JsonObject operators) return Compare(value, condition.Value) == 0;
        // Any operator other than these six answers 400 in this stub, while CouchDB's Mango
        // selectors also accept $in, $exists, $and, $or and others.
        return operators.All(op => (op.Key, Compare(value, op.Value)) switch
        {
            ("$eq", var c) => c == 0,
            ("$ne", var c) => c != 0,
            ("$gt", var c) => c > 0,
            ("$gte", var c) => c >= 0,
            ("$lt", var c) => c is < 0 and not int.MinValue,
            ("$lte", var c) => c is <= 0 and not int.MinValue,
            _ => throw new ArgumentException("Invalid operator: " + op.Key)
        });
    });

    /// <summary>Numbers compare as numbers and strings ordinally; int.MinValue means not comparable.</summary>
    private static int Compare(JsonNode? left, JsonNode? right)
    {
        if (left is JsonValue l && right is JsonValue r)
        {
            if (l.TryGetValue<double>(out var a) && r.TryGetValue<double>(out var b)) return a.CompareTo(b);
            if (l.TryGetValue<string>(out var s) && r.TryGetValue<string>(out var t)) return string.CompareOrdinal(s, t);
            if (l.TryGetValue<bool>(out var x) && r.TryGetValue<bool>(out var y)) return x.CompareTo(y);
        }
        return JsonNode.DeepEquals(left, right) ? 0 : int.MinValue;
    }
}
