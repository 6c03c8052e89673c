/*
 * Reads a connection secret into a case-insensitive key/value map, builds a base address and an
 * authenticated HTTP client from that map, fetches JSON over GET, and flattens row dictionaries or
 * JSON objects into DataTables. ParseSettings is the entry point: Split cuts the text on
 * semicolons outside quotes, Unquote strips a matching outer quote pair, and the Get helpers then
 * pick the first non-blank value from a list of alias keys. BuildBaseUrl and CreateClient read the
 * same map, so one secret drives both the address and the auth header.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using App.StringTables;

namespace ConnectionStrings;

internal static class ConfigReader
{
    public const string SettingsKey = "v8-servicenow-secret-safe";

    /// <summary>
    /// Returns an empty map for null or blank input. When a key repeats, the later pair wins. For
    /// example, "Host=a; Port = '44'" gives Host=a and Port=44, with the quotes removed by Unquote.
    /// </summary>
    public static Dictionary<string, string> ParseSettings(string secret)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(secret)) return values;

        string trimmed = secret.Trim();
        // Text that already looks like JSON or an http(s) address is stored whole under "URL" and
        // never split into pairs. A host list such as "Host=a;Port=1" is read as pairs, so its host,
        // port and scheme reach the connectors that read them.
        if (trimmed.StartsWith("{", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("[", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            values["URL"] = trimmed;
            return values;
        }

        foreach (string pair in Split(trimmed))
        {
            int index = pair.IndexOf('=');
            // Skips segments that have no '=' (index -1) and segments that start with '=' (index
            // 0), since neither has a usable key.
            if (index <= 0) continue;
            string key = pair[..index].Trim();
            string value = pair[(index + 1)..].Trim();
            if (key.Length == 0) continue;
            values[key] = Unquote(value);
        }

        return values;
    }

    /// <summary>
    /// Works as a small state machine in which quote holds the open quote character, or '\0'
    /// outside quotes. Semicolons inside quotes stay in the segment, and the quote characters are
    /// kept so that Unquote can strip them later. Because this is an iterator, the
    /// unterminated-quote FormatException is only raised while ParseSettings enumerates the
    /// segments.
    /// </summary>
    private static IEnumerable<string> Split(string value)
    {
        StringBuilder current = new();
        char quote = '\0';
        for (int index = 0; index < value.Length; index++)
        {
            char ch = value[index];
            if (quote != '\0')
            {
                current.Append(ch);
                if (ch == quote)
                {
                    // Inside quotes, a doubled quote character is an escape and the quote stays
                    // open. For example, 'it''s' keeps both inner quotes in the segment.
                    if (index + 1 < value.Length && value[index + 1] == quote)
                    {
                        current.Append(value[++index]);
                    }
                    else
                    {
                        quote = '\0';
                    }
                }
                continue;
            }

            if (ch == '"' || ch == '\'')
            {
                quote = ch;
                current.Append(ch);
                continue;
            }

            if (ch == ';')
            {
                string item = current.ToString().Trim();
                // Empty segments, such as the gap in "a=1;;b=2", are dropped.
                if (item.Length > 0) yield return item;
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        if (quote != '\0') throw new FormatException("Secret contains an unterminated quoted value.");
        string final = current.ToString().Trim();
        if (final.Length > 0) yield return final;
    }

    /// <summary>
    /// Values shorter than two characters, or values not wrapped in the same quote character at
    /// both ends, come back unchanged. For example, "a""b" wrapped in double quotes becomes a"b.
    /// Only doubles of the outer quote character are collapsed.
    /// </summary>
    private static string Unquote(string value)
    {
        if (value.Length < 2) return value;
        char quote = value[0];
        if ((quote != '"' && quote != '\'') || value[^1] != quote) return value;
        string inner = value[1..^1];
        return quote == '"' ? inner.Replace("\"\"", "\"") : inner.Replace("''", "'");
    }

    /// <summary>
    /// Tries the keys in the order given and skips blank values, so a blank entry falls through to
    /// the next alias. Returns null when no key has a value.
    /// </summary>
    public static string? GetFirstValue(Dictionary<string, string> values, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }

    public static string? GetValue(Dictionary<string, string> values, params string[] keys)
    {
        return GetDecodedValue(values, out _, keys);
    }

    /// <summary>
    /// Searches in two passes: first the Base64 and _Base64 forms of every key, then the plain
    /// keys. As a result, an encoded value for a later key beats a plain value for the first key.
    /// The source output reports "Base64", "plain" or "none".
    /// </summary>
    public static string? GetDecodedValue(Dictionary<string, string> values, out string source, params string[] keys)
    {
        source = "none";
        foreach (string key in keys)
        {
            foreach (string encodedKey in new[] { key + "Base64", key + "_Base64" })
            {
                if (!values.TryGetValue(encodedKey, out string? encoded) || string.IsNullOrWhiteSpace(encoded)) continue;
                try
                {
                    source = "Base64";
                    return Encoding.UTF8.GetString(Convert.FromBase64String(encoded.Trim()));
                }
                catch (FormatException ex)
                {
                    // Invalid Base64 throws instead of falling back to a plain value, and the
                    // message names the offending key.
                    throw new FormatException("Secret value '" + encodedKey + "' is not valid Base64.", ex);
                }
            }
        }
        foreach (string key in keys)
        {
            if (!values.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value)) continue;
            source = "plain";
            return value;
        }
        return null;
    }

    public static int GetIntValue(Dictionary<string, string> values, int fallback, params string[] keys)
    {
        // Falls back when the value is missing, blank or not a whole int. For example, "80a" or a
        // number beyond the int range both give the fallback.
        return int.TryParse(GetFirstValue(values, keys), out int value) ? value : fallback;
    }

    public static string BuildBaseUrl(Dictionary<string, string> values, int defaultPort)
    {
        string? url = GetFirstValue(values, "URL", "url", "BaseUrl");
        if (!string.IsNullOrWhiteSpace(url)) return url.TrimEnd('/');
        string host = GetFirstValue(values, "Host", "Server") ?? "localhost";
        int port = GetIntValue(values, defaultPort, "Port");
        string scheme = GetFirstValue(values, "Scheme") ?? "https";
        return $"{scheme}://{host}:{port}";
    }
}

internal static class DataTableBuilder
{
    /// <summary>
    /// Builds a single-column "Message" table with one row for each non-blank line.
    /// </summary>
    public static DataTable FromLines(params string[] lines)
    {
        DataTable table = new("Message");
        table.Columns.Add("Message", typeof(string));
        foreach (string line in lines.Where(line => !string.IsNullOrWhiteSpace(line))) table.Rows.Add(line);
        return table;
    }

    /// <summary>
    /// The rows are materialized first because they are walked twice, once to find columns and once
    /// to fill them. Column names are gathered in first-seen order, deduplicated without regard to
    /// case, and capped at maxColumns. Keys past the cap are dropped from every row. The columns
    /// are then sorted with DocId and _id first and the rest alphabetical.
    /// </summary>
    public static DataTable FromDictionaries(string tableName, IEnumerable<IDictionary<string, object?>> rows, int maxColumns = 200)
    {
        DataTable table = new(tableName);
        List<IDictionary<string, object?>> materialized = rows?.ToList() ?? new List<IDictionary<string, object?>>();
        List<string> columns = new();
        foreach (IDictionary<string, object?> row in materialized)
        {
            foreach (string key in row.Keys)
            {
                if (columns.Count >= maxColumns) break;
                if (!columns.Contains(key, StringComparer.OrdinalIgnoreCase)) columns.Add(key);
            }
            if (columns.Count >= maxColumns) break;
        }
        columns = columns
            .OrderBy(key => key.Equals("DocId", StringComparison.OrdinalIgnoreCase) || key.Equals("_id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (string key in columns) table.Columns.Add(key, typeof(object));
        foreach (IDictionary<string, object?> row in materialized)
        {
            DataRow dataRow = table.NewRow();
            foreach (string column in columns)
            {
                // The lookup uses the column's first-seen casing, so whether a row with different
                // key casing matches depends on that row dictionary's own comparer.
                if (!row.TryGetValue(column, out object? value) || value == null) { dataRow[column] = DBNull.Value; continue; }
                // Strings and value types are stored as they are. Any other object is stored as
                // JSON text, so a list [1,2] becomes "[1,2]".
                dataRow[column] = value is string || value is not null && value.GetType().IsValueType ? value : JsonSerializer.Serialize(value);
            }
            table.Rows.Add(dataRow);
        }
        return table;
    }

    /// <summary>
    /// The elements are enumerated twice, so the sequence must yield the same items each time.
    /// Non-object elements are skipped in both passes, and only _id is sorted first.
    /// </summary>
    public static DataTable FromDictionaries(string tableName, IEnumerable<JsonElement> elements, int maxColumns = 200)
    {
        DataTable table = new(tableName);
        List<string> columns = new();
        foreach (JsonElement element in elements)
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (columns.Count >= maxColumns) break;
                if (!columns.Contains(property.Name, StringComparer.OrdinalIgnoreCase)) columns.Add(property.Name);
            }
            if (columns.Count >= maxColumns) break;
        }
        columns = columns.OrderBy(column => column.Equals("_id", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(column => column, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string column in columns) table.Columns.Add(column, typeof(object));
        foreach (JsonElement element in elements)
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            DataRow row = table.NewRow();
            foreach (string column in columns)
            {
                // TryGetProperty matches case-sensitively, so an object whose property differs in
                // case from the chosen column name gets DBNull.
                if (!element.TryGetProperty(column, out JsonElement value)) { row[column] = DBNull.Value; continue; }
                // A number that fits in a long is stored as a long, and any other number as a
                // double: 1.5 and 1e30 both become doubles. Objects and arrays are kept as raw
                // JSON text.
                row[column] = value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString() ?? string.Empty,
                    JsonValueKind.Number => value.TryGetInt64(out long int64) ? (object)int64 : value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => DBNull.Value,
                    _ => value.GetRawText()
                };
            }
            table.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// Uses the same mapping as the table builder, but returns null rather than DBNull, and also
    /// returns null for Undefined, which is what a default JsonElement has.
    /// </summary>
    public static object? ToObjectValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out long int64) ? (object)int64 : value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => value.GetRawText()
        };
    }
}

internal static class JsonFetcher
{
    public static HttpClient CreateClient(Dictionary<string, string> values, string baseUrl)
    {
        HttpClient client = new() { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
        string? bearer = ConfigReader.GetFirstValue(values, "BearerToken", "AccessToken", "Bearer");
        if (!string.IsNullOrWhiteSpace(bearer)) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        string? username = ConfigReader.GetFirstValue(values, "Username", "User", "Login", StringTable.Text041());
        string? password = ConfigReader.GetFirstValue(values, "Password");
        // A bearer token takes precedence. Basic auth is added only when no bearer header is set
        // and both the username and the password are non-blank, because GetFirstValue never
        // returns a blank value. The header carries the Base64 form of the UTF-8 text "user:pass".
        if (!string.IsNullOrWhiteSpace(username) && password != null && client.DefaultRequestHeaders.Authorization == null)
        {
            string raw = username + ":" + password;
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)));
        }
        return client;
    }

    /// <summary>
    /// The path is resolved against the client's BaseAddress.
    /// </summary>
    public static async Task<JsonDocument> FetchJsonAsync(HttpClient client, string path)
    {
        using HttpResponseMessage response = await client.GetAsync(path);
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync();
            // The exception message includes the numeric status code, the reason phrase and the
            // response body text.
            throw new HttpRequestException("REST request failed: " + (int)response.StatusCode + " " + response.ReasonPhrase + "\n" + body);
        }
        Stream stream = await response.Content.ReadAsStreamAsync();
        // Parsing is awaited before the using scope disposes the response, and the returned
        // JsonDocument must be disposed by the caller.
        return await JsonDocument.ParseAsync(stream);
    }
}
