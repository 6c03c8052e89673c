// Stand-in for an InfluxDB 2 server, which Debian does not ship (its influxdb 1.x speaks no Flux).
// It answers the HTTP requests that InfluxDbConnector sends through the InfluxDB client library
// (GET /ping, GET /api/v2/buckets, POST /api/v2/query) for one organization and token, and runs the
// Flux forms the connector writes: the schema functions, and from() |> range() |> filter() |> sort()
// |> limit() pipelines over the points the caller hands it. Results are annotated CSV computed from
// those points; other Flux is refused with 400, as an unsupported query.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DataSourceExplorer.StandIns;

public sealed record InfluxPoint(string Bucket, string Measurement, IReadOnlyDictionary<string, string> Tags, string Field, object Value, DateTimeOffset Time);

public sealed class InfluxDbServer : HttpStandIn
{
    private readonly string _org;
    private readonly string _token;
    private readonly List<InfluxPoint> _points;

    public InfluxDbServer(string org, string token, IEnumerable<InfluxPoint> points)
    {
        _org = org;
        _token = token;
        _points = points.ToList();
    }

    private sealed class FluxException(string message) : Exception(message);

    protected override Task HandleAsync(HttpListenerContext context, string[] segments, string body)
    {
        if (segments is ["ping"])
        {
            context.Response.Headers["X-Influxdb-Version"] = "stand-in";
            context.Response.StatusCode = 204;
            return Task.CompletedTask;
        }

        if (context.Request.Headers["Authorization"] != "Token " + _token)
            return WriteJsonAsync(context, 401, new { code = "unauthorized", message = "unauthorized access" });

        switch (segments)
        {
            case ["api", "v2", "buckets"]:
                // Only buckets that hold at least one of the given points are listed, and each is
                // typed user; a real InfluxDB 2 server also lists its system buckets _monitoring
                // and _tasks.
                var buckets = _points.Select(p => p.Bucket).Distinct().Order(StringComparer.Ordinal)
                    .Select(b => new { id = Id(b), orgID = Id(_org), type = "user", name = b, retentionRules = Array.Empty<object>() });
                return WriteJsonAsync(context, 200, new { links = new { self = "/api/v2/buckets" }, buckets });
            case ["api", "v2", "query"] when context.Request.HttpMethod == "POST":
                // Only the org name is checked. A real server also accepts orgID in place of org,
                // which this stub answers with 404.
                if (context.Request.QueryString["org"] != _org)
                    return WriteJsonAsync(context, 404, new { code = "not found", message = $"organization name \"{context.Request.QueryString["org"]}\" not found" });
                try
                {
                    // The body is read only as JSON with a query property. A real server also
                    // takes a raw Flux body sent as application/vnd.flux, which this stub does not
                    // accept.
                    var flux = JsonDocument.Parse(body).RootElement.GetProperty("query").GetString() ?? string.Empty;
                    return WriteAsync(context, 200, "text/csv; charset=utf-8", ToAnnotatedCsv(Run(flux)));
                }
                catch (FluxException ex)
                {
                    return WriteJsonAsync(context, 400, new { code = "invalid", message = ex.Message });
                }
            default:
                return WriteJsonAsync(context, 404, new { code = "not found", message = "path not found" });
        }
    }

    /// <summary>
    /// Bucket and organization IDs are the first 16 hex digits of a SHA-1 hash of the name, so they
    /// come out the same on every run. A real server assigns its own IDs when a bucket or
    /// organization is created.
    /// </summary>
    private static string Id(string name) => Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(name)))[..16];

    /// <summary>One output table: its rows share a group key and hold column name to value.</summary>
    private sealed record Table(List<Dictionary<string, object>> Rows);

    private List<Table> Run(string flux)
    {
        var script = Regex.Replace(flux, @"^\s*import\s+""[^""]*""\s*$", string.Empty, RegexOptions.Multiline).Trim();
        var schemaCall = Regex.Match(script, @"^schema\.(?<fn>\w+)\((?<args>.*)\)$", RegexOptions.Singleline);
        if (schemaCall.Success) return RunSchema(schemaCall.Groups["fn"].Value, Arguments(schemaCall.Groups["args"].Value));

        var steps = script.Split("|>").Select(s => s.Trim()).ToList();
        var from = Regex.Match(steps[0], @"^from\((?<args>.*)\)$", RegexOptions.Singleline);
        if (!from.Success) throw new FluxException("unsupported Flux: a query starts with from() or a schema function");
        var bucket = Required(Arguments(from.Groups["args"].Value), "from", "bucket");
        if (steps.Count < 2 || !steps[1].StartsWith("range(", StringComparison.Ordinal))
            throw new FluxException($"cannot submit unbounded read to \"{bucket}\"; try bounding 'from' with a call to 'range'");

        var now = DateTimeOffset.UtcNow;
        IEnumerable<InfluxPoint> points = _points.Where(p => p.Bucket == bucket);
        DateTimeOffset start = now, stop = now;
        var tables = new List<Table>();
        foreach (var step in steps.Skip(1))
        {
            var call = Regex.Match(step, @"^(?<fn>\w+)\((?<args>.*)\)$", RegexOptions.Singleline);
            var fn = call.Groups["fn"].Value;
            var args = call.Success ? Arguments(call.Groups["args"].Value) : throw new FluxException("unsupported Flux step: " + step);
            switch (fn)
            {
                case "range":
                    start = Time(Required(args, fn, "start"), now);
                    stop = args.TryGetValue("stop", out var s) ? Time(s, now) : now;
                    // The points become tables, one per series (measurement, field and tag set), in series order.
                    tables = points.Where(p => p.Time >= start && p.Time < stop)
                        .GroupBy(p => p.Measurement + "\n" + p.Field + "\n" + string.Join("\n", p.Tags.OrderBy(t => t.Key, StringComparer.Ordinal)))
                        .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new Table(g.Select(p => Record(p, start, stop)).ToList())).ToList();
                    break;
                case "filter":
                    var predicate = Predicate(Required(args, fn, "fn"));
                    tables = tables.Select(t => new Table(t.Rows.Where(predicate).ToList())).Where(t => t.Rows.Count > 0).ToList();
                    break;
                case "sort":
                    var columns = Regex.Matches(args.GetValueOrDefault("columns", "[\"_value\"]"), "\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
                    var comparer = Comparer<Dictionary<string, object>>.Create((a, b) => columns.Select(c => Comparer<object>.Default.Compare(a.GetValueOrDefault(c), b.GetValueOrDefault(c))).FirstOrDefault(r => r != 0));
                    var desc = args.GetValueOrDefault("desc") == "true";
                    tables = tables.Select(t => new Table((desc ? t.Rows.OrderDescending(comparer) : t.Rows.Order(comparer)).ToList())).ToList();
                    break;
                case "limit":
                    // Only n is read. The offset argument that real Flux limit() also takes is
                    // parsed but ignored, so rows are always taken from the start of each table.
                    var n = int.Parse(Required(args, fn, "n"), CultureInfo.InvariantCulture);
                    tables = tables.Select(t => new Table(t.Rows.Take(n).ToList())).ToList();
                    break;
                case "yield":
                    break;
                default:
                    throw new FluxException("unsupported Flux function: " + fn);
            }
        }
        return tables;
    }

    private List<Table> RunSchema(string fn, Dictionary<string, string> args)
    {
        string[] allowed = fn switch
        {
            "measurements" or "fieldKeys" or "tagKeys" => ["bucket", "predicate", "start", "stop"],
            "measurementFieldKeys" or "measurementTagKeys" => ["bucket", "measurement", "start", "stop"],
            _ => throw new FluxException($"undefined identifier schema.{fn}")
        };
        if (args.Keys.FirstOrDefault(k => !allowed.Contains(k)) is { } unexpected)
            throw new FluxException($"error calling function \"{fn}\": unexpected argument \"{unexpected}\"");
        var now = DateTimeOffset.UtcNow;
        var bucket = Required(args, fn, "bucket");
        var start = Time(args.GetValueOrDefault("start", "-30d"), now);
        // The stop argument is accepted but not used, so the window always ends now. The predicate
        // argument of measurements, fieldKeys and tagKeys is accepted but never applied. Real Flux
        // schema functions honour both.
        var points = _points.Where(p => p.Bucket == bucket && p.Time >= start && p.Time < now).ToList();
        if (fn is "measurementFieldKeys" or "measurementTagKeys")
        {
            var measurement = Required(args, fn, "measurement");
            points = points.Where(p => p.Measurement == measurement).ToList();
        }
        var values = fn switch
        {
            "measurements" => points.Select(p => p.Measurement),
            "fieldKeys" or "measurementFieldKeys" => points.Select(p => p.Field),
            _ => points.SelectMany(p => p.Tags.Keys)
        };
        var rows = values.Distinct().Order(StringComparer.Ordinal).Select(v => new Dictionary<string, object> { ["_value"] = v }).ToList();
        return rows.Count == 0 ? [] : [new Table(rows)];
    }

    private static Dictionary<string, object> Record(InfluxPoint p, DateTimeOffset start, DateTimeOffset stop)
    {
        var record = new Dictionary<string, object> { ["_start"] = start, ["_stop"] = stop, ["_time"] = p.Time, ["_value"] = p.Value, ["_field"] = p.Field, ["_measurement"] = p.Measurement };
        foreach (var (key, value) in p.Tags) record[key] = value;
        return record;
    }

    /// <summary>Named arguments: "name: value" pairs, the values kept as written (strings unquoted).</summary>
    private static Dictionary<string, string> Arguments(string text)
    {
        var args = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in Regex.Matches(text, @"(?<name>\w+)\s*:\s*(?<value>""(?:\\.|[^""\\])*""|\[[^\]]*\]|\(r\)\s*=>.*$|[^,]+)", RegexOptions.Singleline))
        {
            var value = m.Groups["value"].Value.Trim();
            args[m.Groups["name"].Value] = value.StartsWith('"') ? Regex.Unescape(value[1..^1]) : value;
        }
        return args;
    }

    private static string Required(Dictionary<string, string> args, string fn, string name) =>
        args.TryGetValue(name, out var value) ? value : throw new FluxException($"error calling function \"{fn}\": missing required argument \"{name}\"");

    /// <summary>A relative duration such as -30d, -12h, -15m or -10s, or an RFC3339 time.</summary>
    private static DateTimeOffset Time(string text, DateTimeOffset now)
    {
        var m = Regex.Match(text, @"^-(?<n>\d+)(?<unit>w|d|h|m|s)$");
        if (!m.Success) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        var n = int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
        return now - m.Groups["unit"].Value switch { "w" => TimeSpan.FromDays(7 * n), "d" => TimeSpan.FromDays(n), "h" => TimeSpan.FromHours(n), "m" => TimeSpan.FromMinutes(n), _ => TimeSpan.FromSeconds(n) };
    }

    /// <summary>(r) => r.column == "value" conditions joined by and; != is also understood.</summary>
    private static Func<Dictionary<string, object>, bool> Predicate(string fn)
    {
        var body = Regex.Match(fn, @"^\(r\)\s*=>\s*(?<body>.+)$", RegexOptions.Singleline);
        if (!body.Success) throw new FluxException("unsupported filter function: " + fn);
        var conditions = Regex.Split(body.Groups["body"].Value, @"\s+and\s+").Select(c =>
        {
            var m = Regex.Match(c.Trim(), @"^r(?:\.(?<col>\w+)|\[""(?<col>[^""]+)""\])\s*(?<op>==|!=)\s*""(?<value>(?:\\.|[^""\\])*)""$");
            if (!m.Success) throw new FluxException("unsupported filter condition: " + c.Trim());
            var (column, equal, value) = (m.Groups["col"].Value, m.Groups["op"].Value == "==", Regex.Unescape(m.Groups["value"].Value));
            return (Func<Dictionary<string, object>, bool>)(r => (r.TryGetValue(column, out var v) && Equals(v, value)) == equal);
        }).ToList();
        return r => conditions.All(c => c(r));
    }

    private static string ToAnnotatedCsv(List<Table> tables)
    {
        var csv = new StringBuilder();
        for (var index = 0; index < tables.Count; index++)
        {
            var rows = tables[index].Rows;
            var columns = rows.SelectMany(r => r.Keys).Distinct().ToList();
            string Type(string c) => rows.Select(r => r.GetValueOrDefault(c)).FirstOrDefault(v => v is not null) switch
            {
                DateTimeOffset => "dateTime:RFC3339",
                double or float or decimal => "double",
                long or int => "long",
                bool => "boolean",
                _ => "string"
            };
            bool Grouped(string c) => c is "_start" or "_stop" or "_field" or "_measurement" || !c.StartsWith('_');
            csv.Append("#datatype,string,long,").AppendJoin(',', columns.Select(Type)).Append('\n');
            csv.Append("#group,false,false,").AppendJoin(',', columns.Select(c => Grouped(c) ? "true" : "false")).Append('\n');
            csv.Append("#default,_result,,").AppendJoin(',', columns.Select(_ => string.Empty)).Append('\n');
            csv.Append(",result,table,").AppendJoin(',', columns).Append('\n');
            foreach (var row in rows)
                csv.Append(",,").Append(index).Append(',').AppendJoin(',', columns.Select(c => Cell(row.GetValueOrDefault(c)))).Append('\n');
            csv.Append('\n');
        }
        return csv.ToString();
    }

    private static string Cell(object? value)
    {
        // Times are always written with seven fractional digits. A real server writes RFC3339
        // nanosecond times with trailing zeros dropped.
        var text = value switch
        {
            null => string.Empty,
            DateTimeOffset t => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
        return text.IndexOfAny([',', '"', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
