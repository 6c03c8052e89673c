/*
 * Helpers for data-source connectors: they parse connection strings, build authenticated HTTP
 * clients, turn JSON or dictionary rows into DataTables, and serve a small LIST/PREVIEW command
 * set over a file share. ConnStr.ParseKv produces a case-insensitive dictionary that Get, GetInt,
 * MakeHttpBase, HttpX.Create and ShareFs.GetRootPath read. ShareFs.Execute matches a command,
 * confines any path to the share root through ResolvePath, then fills a table from
 * CreateMetadataTable or answers through Tables.Message. WorkdayConnector sets only a data source
 * type and a display name on top of PlaceholderConnector.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Extended;

internal static class ConnStr
{
    /// <summary>
    /// Strings that start with one of six URL schemes are kept whole under "Url". Anything else is
    /// read as semicolon-separated pairs split at the first '=', so "Host=db; Password=a=b;;x"
    /// yields Host=db and Password=a=b, and "x" is dropped. A later duplicate key overwrites an
    /// earlier one.
    /// </summary>
    public static Dictionary<string, string> ParseKv(string? s)
    {
        // Ignoring case lets Get(kv, "Host") find a value written as "host=" or "HOST=".
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(s)) return d;
        var t = s.Trim();
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("redis://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("bolt://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("neo4j://", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("couchbase://", StringComparison.OrdinalIgnoreCase))
        {
            d["Url"] = t;
            return d;
        }

        foreach (var part in t.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = part.IndexOf('=');
            // An index of -1 (no '=') or 0 (empty key, as in "=value") skips the part.
            if (i <= 0) continue;
            var key = part[..i].Trim();
            var val = part[(i + 1)..].Trim();
            if (key.Length > 0) d[key] = val;
        }

        return d;
    }

    /// <summary>
    /// Aliases are tried in the order given, and the first one with a non-blank value wins. A blank
    /// value falls through to the next alias, and null comes back when none matches.
    /// </summary>
    public static string? Get(Dictionary<string, string> kv, params string[] keys)
    {
        foreach (var k in keys)
            if (kv.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }

    /// <summary>
    /// A missing, blank or non-integer value gives the fallback, so "Port=abc" with a fallback of
    /// 8080 yields 8080.
    /// </summary>
    public static int GetInt(Dictionary<string, string> kv, int fallback, params string[] keys)
    {
        var raw = Get(kv, keys);
        return int.TryParse(raw, out var n) ? n : fallback;
    }

    /// <summary>HTTP base URL from key/value string: Url, or Host+Port+Scheme.</summary>
    public static string MakeHttpBase(Dictionary<string, string> kv, int defaultPort)
    {
        var raw = Get(kv, "Url", "BaseUrl", "Endpoint");
        if (!string.IsNullOrWhiteSpace(raw))
            return raw.TrimEnd('/');

        var host = Get(kv, "Host", "Server") ?? "127.0.0.1";
        var port = GetInt(kv, defaultPort, "Port");
        var scheme = Get(kv, "Scheme") ?? "http";
        return $"{scheme}://{host}:{port}";
    }
}

internal static class Tables
{
    /// <summary>
    /// Builds a single-column table with one row per message line, skipping blank lines.
    /// </summary>
    public static DataTable Message(params string[] lines)
    {
        var dt = new DataTable("message");
        dt.Columns.Add("message", typeof(string));
        foreach (var line in lines.Where(x => !string.IsNullOrWhiteSpace(x)))
            dt.Rows.Add(line);
        return dt;
    }

    /// <summary>Turn JSON docs into a table; columns are union of top-level keys (capped).</summary>
    public static DataTable FromJsonObjects(string name, IEnumerable<JsonElement> objects, int maxCols = 200)
    {
        var dt = new DataTable(name);
        var keys = new List<string>();
        // The first pass collects top-level keys, keeping the first-seen spelling and skipping
        // names that differ only by case, and stops at maxCols. The second pass enumerates objects
        // again, so the sequence must be re-enumerable. Elements that are not objects are skipped
        // in both passes.
        foreach (var el in objects)
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            foreach (var p in el.EnumerateObject())
            {
                if (keys.Count >= maxCols) break;
                if (!keys.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                    keys.Add(p.Name);
            }

            if (keys.Count >= maxCols) break;
        }

        // Puts "id" first and the rest in case-insensitive order, so keys {b, Id, a} become Id, a,
        // b.
        keys = keys.OrderBy(c => c.Equals("id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var k in keys) dt.Columns.Add(k, typeof(object));

        foreach (var el in objects)
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var row = dt.NewRow();
            foreach (var k in keys)
            {
                if (!el.TryGetProperty(k, out var v)) { row[k] = DBNull.Value; continue; }
                // An integer that fits in a long is stored as a long, and any other number as a
                // double: 3 gives 3L and 3.5 gives 3.5d. Arrays and nested objects are stored as
                // raw JSON text.
                row[k] = v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString() ?? "",
                    JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => DBNull.Value,
                    _ => v.GetRawText()
                };
            }

            dt.Rows.Add(row);
        }

        return dt;
    }

    public static DataTable FromDictionaryRows(string name, IEnumerable<IDictionary<string, object?>> rows,
        int maxCols = 200)
    {
        var dt = new DataTable(name);
        // Materializing once lets the key scan and the row fill both walk the same rows. A null
        // sequence yields an empty table.
        var list = rows?.ToList() ?? new List<IDictionary<string, object?>>();
        var keys = new List<string>();
        foreach (var r in list)
        {
            foreach (var k in r.Keys)
            {
                if (keys.Count >= maxCols) break;
                if (!keys.Contains(k, StringComparer.OrdinalIgnoreCase)) keys.Add(k);
            }

            if (keys.Count >= maxCols) break;
        }

        // Both "_id" and "id" sort before the other columns.
        keys = keys.OrderBy(c => c.Equals("_id", StringComparison.OrdinalIgnoreCase) || c.Equals("id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var k in keys) dt.Columns.Add(k, typeof(object));
        foreach (var r in list)
        {
            var row = dt.NewRow();
            foreach (var k in keys)
            {
                if (!r.TryGetValue(k, out var v) || v is null) { row[k] = DBNull.Value; continue; }
                // Strings and value types go in unchanged. Other objects, such as lists or nested
                // dictionaries, are stored as JSON text.
                row[k] = v is string or ValueType ? v : JsonSerializer.Serialize(v);
            }

            dt.Rows.Add(row);
        }

        return dt;
    }

    public static object? JsonToDotNet(JsonElement v)
    {
        // Same mapping as the row conversion in FromJsonObjects, except that JSON null and
        // undefined become a .NET null instead of DBNull.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.TryGetInt64(out var l) ? (object)l : v.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,
            _ => v.GetRawText()
        };
    }
}

internal static class HttpX
{
    public static HttpClient Create(Dictionary<string, string> kv, string baseUrl)
    {
        var hc = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
        var bearer = ConnStr.Get(kv, "Token", "AccessToken", "Bearer");
        if (!string.IsNullOrWhiteSpace(bearer))
            hc.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var user = ConnStr.Get(kv, "Username", "User", "UserId", "User Id");
        var pass = ConnStr.Get(kv, "Password");
        // Basic auth applies only when no bearer token was set. Because Get treats a blank value
        // as absent, an empty Password also skips it.
        if (!string.IsNullOrWhiteSpace(user) && pass != null && hc.DefaultRequestHeaders.Authorization == null)
        {
            var raw = user + ":" + pass;
            hc.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)));
        }

        return hc;
    }

    /// <summary>
    /// A non-success status throws with the status code, reason and response body. The caller owns
    /// the returned JsonDocument and must dispose it.
    /// </summary>
    public static async Task<JsonDocument> GetJsonAsync(HttpClient hc, string path)
    {
        using var resp = await hc.GetAsync(path);
        if (!resp.IsSuccessStatusCode)
        {
            var b = await resp.Content.ReadAsStringAsync();
            throw new HttpRequestException($"Response status code does not indicate success: {(int)resp.StatusCode} ({resp.ReasonPhrase}). Body={b}");
        }

        // Parsing completes before the using scope disposes the response.
        return await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
    }
}

internal static class ShareFs
{
    /// <summary>
    /// Uses the Path, Share or Url key if present, otherwise the whole string, then trims
    /// whitespace and quotes. A bare path such as D:\share has no '=', so it is returned as given.
    /// </summary>
    public static string GetRootPath(string? connectionString)
    {
        var kv = ConnStr.ParseKv(connectionString);
        return (ConnStr.Get(kv, "Path", "Share", "Url") ?? connectionString!)
            .Trim()
            .Trim('"');
    }

    /// <summary>
    /// Takes at most 200 folders and 200 files, then lists folders before documents, each group
    /// sorted by name. Schema carries the root path.
    /// </summary>
    public static IReadOnlyList<TableInfo> ListRootEntries(string root)
    {
        var items = new List<TableInfo>();
        foreach (var directory in Directory.GetDirectories(root).Take(200))
        {
            items.Add(new TableInfo
            {
                Name = Path.GetFileName(directory),
                Schema = root,
                Kind = "FOLDER"
            });
        }

        foreach (var file in Directory.GetFiles(root).Take(200))
        {
            items.Add(new TableInfo
            {
                Name = Path.GetFileName(file),
                Schema = root,
                Kind = "DOCUMENT"
            });
        }

        return items
            .OrderBy(t => string.Equals(t.Kind, "FOLDER", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// These columns match the ones CreateMetadataTable builds for LIST and PREVIEW results.
    /// </summary>
    public static IReadOnlyList<ColumnInfo> DescribeDocumentColumns()
    {
        return new[]
        {
            new ColumnInfo { Name = "Name", Ordinal = 0, DataType = "string", IsNullable = false },
            new ColumnInfo { Name = "Kind", Ordinal = 1, DataType = "string", IsNullable = false },
            new ColumnInfo { Name = "RelativePath", Ordinal = 2, DataType = "string", IsNullable = false },
            new ColumnInfo { Name = "SizeBytes", Ordinal = 3, DataType = "int64", IsNullable = true },
            new ColumnInfo { Name = "ModifiedUtc", Ordinal = 4, DataType = "datetime", IsNullable = true }
        };
    }

    /// <summary>
    /// A null table gives a plain LIST, and a non-document entry gives a LIST of that entry.
    /// Embedded double quotes are escaped with a backslash.
    /// </summary>
    public static string BuildSampleQuery(TableInfo? table)
    {
        if (table is null)
            return "LIST";

        var target = (table.Name ?? string.Empty).Replace("\"", "\\\"");
        if (!string.Equals(table.Kind, "DOCUMENT", StringComparison.OrdinalIgnoreCase))
            return $"LIST \"{target}\"";

        return $"PREVIEW \"{target}\"";
    }

    public static DataTable Execute(string root, string sql, string label)
    {
        // Trailing semicolons are removed before matching, so "LIST;" counts as "LIST". Empty
        // input and "help" both return the usage text.
        var trimmed = (sql ?? string.Empty).Trim().TrimEnd(';');
        if (trimmed.Length == 0 || trimmed.Equals("help", StringComparison.OrdinalIgnoreCase))
        {
            return Tables.Message(
                $"{label}: supported commands:",
                "LIST",
                "LIST \"subfolder\"",
                "PREVIEW \"file.ext\"");
        }

        if (trimmed.Equals("LIST", StringComparison.OrdinalIgnoreCase))
            return ListDirectory(root, root);

        // The path is everything between the first quote after the keyword and the final quote of
        // the command.
        var listMatch = Regex.Match(trimmed, "^LIST\\s+\"(?<path>.+)\"$", RegexOptions.IgnoreCase);
        if (listMatch.Success)
            return ListDirectory(root, ResolvePath(root, listMatch.Groups["path"].Value));

        var previewMatch = Regex.Match(trimmed, "^PREVIEW\\s+\"(?<path>.+)\"$", RegexOptions.IgnoreCase);
        if (previewMatch.Success)
            return PreviewFile(root, ResolvePath(root, previewMatch.Groups["path"].Value));

        return Tables.Message(
            $"{label}: unsupported command.",
            "Try LIST",
            "Try LIST \"subfolder\"",
            "Try PREVIEW \"file.ext\"");
    }

    /// <summary>
    /// Leading separators are removed so "/sub" stays relative to the root instead of becoming
    /// absolute. GetFullPath collapses "..", so with root /data the input "../etc" resolves to
    /// /etc, fails the prefix check and throws. The appended separator stops a sibling such as
    /// /data2 from passing as inside /data, and the second test admits the root itself.
    /// </summary>
    private static string ResolvePath(string root, string relativeOrName)
    {
        var trimmed = (relativeOrName ?? string.Empty).Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed))
            return root;

        var normalized = trimmed.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        var combined = Path.GetFullPath(Path.Combine(root, normalized));
        var rootWithSep = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(combined.TrimEnd(Path.DirectorySeparatorChar), rootWithSep.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Path escapes share root.");
        }

        return combined;
    }

    /// <summary>
    /// The column types match the values the callers pass: long sizes, UTC timestamps, and DBNull
    /// for folder sizes.
    /// </summary>
    private static DataTable CreateMetadataTable(string name)
    {
        return new DataTable(name)
        {
            Columns =
            {
                { "Name", typeof(string) },
                { "Kind", typeof(string) },
                { "RelativePath", typeof(string) },
                { "SizeBytes", typeof(long) },
                { "ModifiedUtc", typeof(DateTime) }
            }
        };
    }

    /// <summary>
    /// A missing directory returns a message table instead of throwing. Folders come before files,
    /// each sorted by name, and paths are relative to the full root.
    /// </summary>
    private static DataTable ListDirectory(string root, string directory)
    {
        if (!Directory.Exists(directory))
            return Tables.Message($"Directory not found: {directory}");

        var table = CreateMetadataTable("documents");
        foreach (var folder in Directory.GetDirectories(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var info = new DirectoryInfo(folder);
            table.Rows.Add(info.Name, "FOLDER", Path.GetRelativePath(Path.GetFullPath(root), info.FullName), DBNull.Value, info.LastWriteTimeUtc);
        }

        foreach (var file in Directory.GetFiles(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var info = new FileInfo(file);
            table.Rows.Add(info.Name, "DOCUMENT", Path.GetRelativePath(Path.GetFullPath(root), info.FullName), info.Length, info.LastWriteTimeUtc);
        }

        return table;
    }

    /// <summary>
    /// Returns one metadata row for the file, the same shape as a LIST row; the file's contents are
    /// not read.
    /// </summary>
    private static DataTable PreviewFile(string root, string filePath)
    {
        if (!File.Exists(filePath))
            return Tables.Message($"File not found: {filePath}");

        var table = CreateMetadataTable("document_preview");
        var info = new FileInfo(filePath);
        table.Rows.Add(info.Name, "DOCUMENT", Path.GetRelativePath(Path.GetFullPath(root), info.FullName), info.Length, info.LastWriteTimeUtc);
        return table;
    }
}

/// <summary>
/// Public connector that sets only the Workday data source type and its display name.
/// </summary>
public sealed class WorkdayConnector : PlaceholderConnector
{
    protected override DataSourceType Handles => DataSourceType.Workday;
    public override string Name => "Workday (REST)";
}
