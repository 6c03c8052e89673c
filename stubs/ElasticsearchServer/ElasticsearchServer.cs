// Stand-in for an Elasticsearch/OpenSearch server, which Debian does not ship. It answers the HTTP
// requests that ElasticsearchConnector sends (GET /_cluster/health, /_cat/indices?format=json and
// POST /{index}/_search with a size and a match_all or term query) from the indices and documents
// the caller hands it; every answer is computed from that data.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DataSourceExplorer.StandIns;

public sealed class ElasticsearchServer : HttpStandIn
{
    private readonly SortedDictionary<string, List<JsonObject>> _indices = new(StringComparer.Ordinal);

    /// <summary>Documents get the ids 1, 2, ... in the order given, per index.</summary>
    public ElasticsearchServer(IDictionary<string, IEnumerable<JsonObject>> indices)
    {
        foreach (var (name, documents) in indices) _indices[name] = documents.ToList();
    }

    protected override Task HandleAsync(HttpListenerContext context, string[] segments, string body)
    {
        switch (segments)
        {
            case ["_cluster", "health"]:
                // The health reply carries only three fixed fields, while Elasticsearch returns
                // many more, such as shard counts.
                return WriteJsonAsync(context, 200, new { cluster_name = "stand-in", status = "green", number_of_nodes = 1 });
            case ["_cat", "indices"]:
                return WriteJsonAsync(context, 200, _indices.Select(i => new Dictionary<string, string> { ["health"] = "green", ["status"] = "open", ["index"] = i.Key, ["docs.count"] = i.Value.Count.ToString() }));
            case [var expression, "_search"] when context.Request.HttpMethod is "POST" or "GET":
                return SearchAsync(context, expression, body);
            default:
                return WriteJsonAsync(context, 404, new { error = new { type = "resource_not_found_exception", reason = "no handler for " + context.Request.Url!.AbsolutePath }, status = 404 });
        }
    }

    private Task SearchAsync(HttpListenerContext context, string expression, string body)
    {
        // An index expression: _all, or a comma list of names and * wildcards.
        var patterns = expression.Split(',').Select(p => new Regex("^" + Regex.Escape(p == "_all" ? "*" : p).Replace("\\*", ".*") + "$")).ToList();
        var indices = _indices.Where(i => patterns.Any(p => p.IsMatch(i.Key))).ToList();
        if (indices.Count == 0 && !expression.Contains('*') && expression != "_all")
            return WriteJsonAsync(context, 404, new { error = new { type = "index_not_found_exception", reason = "no such index [" + expression + "]" }, status = 404 });

        var request = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject ?? new JsonObject();
        var size = request["size"]?.GetValue<int>() ?? 10;
        Func<JsonObject, bool> matches;
        switch (request["query"] as JsonObject)
        {
            case null:
            case JsonObject q when q.ContainsKey("match_all"):
                matches = _ => true;
                break;
            // Only match_all and a single-field term query are understood here. Any other query,
            // which Elasticsearch would run, answers 400.
            case JsonObject q when q["term"] is JsonObject { Count: 1 } term:
                var (field, wanted) = term.First();
                var value = wanted is JsonObject inner ? inner["value"] : wanted;
                matches = d => JsonNode.DeepEquals(d[field], value);
                break;
            default:
                return WriteJsonAsync(context, 400, new { error = new { type = "parsing_exception", reason = "unsupported query" }, status = 400 });
        }

        var found = indices.SelectMany(i => i.Value.Select((d, n) => (Index: i.Key, Id: (n + 1).ToString(), Doc: d))).Where(h => matches(h.Doc)).ToList();
        // Every hit scores 1.0 in this stub, whereas Elasticsearch scores a term query by
        // relevance.
        var hits = found.Take(size).Select(h => new JsonObject { ["_index"] = h.Index, ["_id"] = h.Id, ["_score"] = 1.0, ["_source"] = h.Doc.DeepClone() });
        var response = new JsonObject
        {
            ["took"] = 0,
            ["timed_out"] = false,
            ["hits"] = new JsonObject
            {
                ["total"] = new JsonObject { ["value"] = found.Count, ["relation"] = "eq" },
                ["max_score"] = found.Count > 0 ? 1.0 : null,
                ["hits"] = new JsonArray(hits.ToArray<JsonNode>())
            }
        };
        return WriteAsync(context, 200, "application/json", response.ToJsonString());
    }
}
