/*
 * Wraps a REST API as a browsable data source. CreateAsync resolves a base URL and builds one
 * HttpClient with a timeout, a JSON Accept header and credentials. The instance then lists tables,
 * lists columns and runs queries against endpoint paths read from the options. Every request path
 * passes through ToRelativePath so it resolves under the base address. TryReadArray finds list
 * payloads whether they come as a bare array, a named array property or an array inside a wrapper
 * object. Entries are read leniently, with case-insensitive lookups over several alternative
 * property names. The listing and test methods swallow failures, while ExecuteQueryAsync lets
 * request errors propagate.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.StringTables;
using DataSourceExplorer;

namespace ConnectionStrings;

/// <summary>
/// Owns its HttpClient, which is created and fully configured in CreateAsync; the constructor is
/// private, so every instance carries the headers set up there.
/// </summary>
internal sealed class DataSourceClient : IDisposable
{
    /// <summary>
    /// Default headers (Accept, Authorization, API key) are set once at creation and apply to every
    /// request this instance sends.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The same dictionary that was passed to CreateAsync; path options such as TablesPath or
    /// QueryPath are looked up on each call, not captured at creation.
    /// </summary>
    private readonly Dictionary<string, string> _optionsMap;
    /// <summary>
    /// Sent as the scope field in the body of every query POST in ExecuteQueryAsync.
    /// </summary>
    private readonly string _name;

    private DataSourceClient(HttpClient httpClient, Dictionary<string, string> optionsMap, string name)
    {
        _httpClient = httpClient;
        _optionsMap = optionsMap;
        _name = name;
    }

    public static async Task<DataSourceClient> CreateAsync(string url, Dictionary<string, string> optionsMap, string name)
    {
        // The base URL is resolved from the url argument and the options together; a blank result
        // is fatal because every later request is relative to it.
        var baseUrl = ConnectionResolver.ExtractRestEndpoint(url, optionsMap);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("[ExtendedSaaSAdapter] REST base URL is required. Set a connection string/base URL or the BaseUrl option.");
        }

        // Timeout defaults to 60 seconds and is clamped to the range 5 to 600, so a configured 1
        // becomes 5 and 1000 becomes 600.
        var timeoutSeconds = Math.Clamp(ConfigReader.GetIntValue(optionsMap, 60, "TimeoutSeconds", "timeout_seconds"), 5, 600);
        var http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(timeoutSeconds)
        };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Authorization precedence is an explicit bearer token first, then a client-credentials
        // token fetch, then Basic authentication; only one of these ends up in the Authorization
        // header.
        var token = ConfigReader.GetValue(
            optionsMap,
            "BearerToken",
            "ApiToken",
            "AccessToken",
            "Bearer");
        if (!string.IsNullOrWhiteSpace(token))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            var tokenUrl = ConfigReader.GetFirstValue(optionsMap, "TokenUrl", "AuthTokenUrl");
            var clientId = ConfigReader.GetFirstValue(optionsMap, "ClientId");
            var clientSecret = ConfigReader.GetValue(optionsMap, "ClientSecret");
            // Client credentials need a non-blank token URL and client id, but the secret only has
            // to be present, so an empty secret still triggers the fetch.
            if (!string.IsNullOrWhiteSpace(tokenUrl) && !string.IsNullOrWhiteSpace(clientId) && clientSecret is not null)
            {
                // The token is fetched once here and stored as a default header for the lifetime
                // of this client.
                var fetchedToken = await FetchClientCredentialsTokenAsync(
                    tokenUrl,
                    clientId,
                    clientSecret,
                    ConfigReader.GetFirstValue(optionsMap, "Scope")).ConfigureAwait(false);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fetchedToken);
            }
            else
            {
                // ClientId is also accepted as a Basic username, but this branch is reached only
                // when a token URL or secret was missing above.
                var username = ConfigReader.GetFirstValue(optionsMap, "Username", "Login", "ApiUsername", "ClientId");
                var password = ConfigReader.GetValue(optionsMap, "Password", "ApiPassword");
                if (!string.IsNullOrWhiteSpace(username) && password is not null)
                {
                    // Basic credentials are "user:password" encoded as UTF-8 and then Base64,
                    // following the HTTP Basic scheme.
                    var encodedUser = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedUser);
                }
            }
        }

        // An API key is added in addition to any Authorization header, not instead of it.
        var apiKey = ConfigReader.GetValue(optionsMap, "ApiKey");
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            var headerName = ConfigReader.GetFirstValue(optionsMap, "ApiKeyHeader") ?? "X-Api-Key";
            // TryAddWithoutValidation allows a custom header name and value without header-format
            // checks.
            http.DefaultRequestHeaders.TryAddWithoutValidation(headerName, apiKey);
        }

        return new DataSourceClient(http, optionsMap, name);
    }

    public async Task<bool> TestConnectionAsync()
    {
        var configuredPath = ConfigReader.GetFirstValue(_optionsMap, "ConnectionTestPath", "connectionTestPath");
        // Uses a dedicated probe path when one is configured; otherwise it probes the tables
        // endpoint that GetTablesAsync uses.
        var probePath = !string.IsNullOrWhiteSpace(configuredPath) ? configuredPath : TablesPath();
        try
        {
            using var response = await _httpClient.GetAsync(ToRelativePath(probePath)).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including timeouts, bad URLs and network errors, is reported as false
            // rather than thrown.
            return false;
        }
    }

    public async Task<IReadOnlyList<TableInfo>> GetTablesAsync()
    {
        try
        {
            using var doc = await GetJsonAsync(TablesPath()).ConfigureAwait(false);
            // Looks for the table list under the first of these property names that holds an
            // array; the order here decides which one wins when a response has several.
            var list = TryReadArray(doc.RootElement, "tables", "data", "entities", StringTable.Text059(), "objects", "records", "value");

            if (list is null)
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    list = doc.RootElement;
                }
                else
                {
                    return Array.Empty<TableInfo>();
                }
            }

            var tables = new List<TableInfo>();
            // Each entry may be a bare string, which is taken as a table name with an empty schema
            // and the unknown kind, or an object; other JSON kinds and blank names are skipped.
            foreach (var entry in list.Value.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.String)
                {
                    var name = entry.GetString();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        tables.Add(new TableInfo { Name = name, Schema = string.Empty, Kind = StringTable.UnknownTableKind() });
                    }
                    continue;
                }

                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var tableName = ReadString(entry, StringTable.Text160(), "name", "entity", "objectName", "collectionName", "table", "value");
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    continue;
                }

                var kind = ReadString(entry, "Type", "type", "tableType", "kind");
                tables.Add(new TableInfo
                {
                    Name = tableName,
                    Schema = ReadString(entry, "Schema", "catalog", "database", "collectionSchema", "dataset"),
                    Kind = string.IsNullOrWhiteSpace(kind) ? StringTable.UnknownTableKind() : kind
                });
            }

            // Duplicates are dropped case-insensitively on schema plus name, keeping the first
            // seen, so "Orders" and "orders" in the same schema yield one table; the result is
            // then sorted by schema and name.
            return tables
                .GroupBy(table => table.Schema + "|" + table.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(table => table.Schema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(table => table.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any request, parse or shape failure yields an empty list instead of an exception.
            return Array.Empty<TableInfo>();
        }
    }

    public async Task<IReadOnlyList<ColumnInfo>> GetColumnsAsync(TableInfo table)
    {
        try
        {
            // The columns path is a template whose {schema}, {table} and {qualified} placeholders
            // are filled from the table being inspected.
            var path = BuildRelativeTableTemplatePath(
                ConfigReader.GetFirstValue(_optionsMap, "ColumnsPath", "ColumnsEndpoint") ?? StringTable.DefaultColumnsPath(),
                table);
            using var doc = await GetJsonAsync(path).ConfigureAwait(false);

            var list = TryReadArray(doc.RootElement, "columns", "columnList", "data", StringTable.Text059(), "fields");
            if (list is null)
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    list = doc.RootElement;
                }
                else
                {
                    return Array.Empty<ColumnInfo>();
                }
            }

            var columns = new List<ColumnInfo>();
            // The counter advances for every array entry, including skipped ones, so it is the
            // 1-based position in the response; for entries [5, "id"] the column "id" gets ordinal
            // 2.
            var index = 0;

            foreach (var entry in list.Value.EnumerateArray())
            {
                index++;
                if (entry.ValueKind == JsonValueKind.String)
                {
                    var name = entry.GetString();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        columns.Add(new ColumnInfo
                        {
                            Name = name,
                            Ordinal = index,
                            DataType = string.Empty,
                            IsNullable = true
                        });
                    }
                    continue;
                }

                if (entry.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var columnName = ReadString(entry, StringTable.Text160(), "name", "field", "column");
                if (string.IsNullOrWhiteSpace(columnName))
                {
                    continue;
                }

                columns.Add(new ColumnInfo
                {
                    Name = columnName,
                    Ordinal = ReadOrdinal(entry, "Ordinal", "index", "position") ?? index,
                    DataType = ReadString(entry, "DataType", "fieldType", "type", "kind"),
                    IsNullable = ReadBool(entry, true, "IsNullable", "nullable", "AllowDBNull"),
                    IsPrimaryKey = ReadBool(entry, false, "IsPrimaryKey", "primaryKey", "isPrimaryKey"),
                    IsForeignKey = ReadBool(entry, false, "IsForeignKey", "isForeignKey"),
                    ReferencesTable = NormalizeNull(ReadString(entry, "ReferencesTable", "referencesTable", "referenceTable")),
                    ReferencesColumn = NormalizeNull(ReadString(entry, "ReferencesColumn", "referencesColumn", "referenceColumn"))
                });
            }

            // Sorted by ordinal, with name as the tie-breaker, so explicit ordinals can reorder
            // columns relative to their position in the array.
            return columns
                .OrderBy(column => column.Ordinal ?? int.MaxValue)
                .ThenBy(column => column.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<ColumnInfo>();
        }
    }

    public async Task<DataTable> ExecuteQueryAsync(string query)
    {
        var trimmedSql = (query ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedSql))
        {
            throw new InvalidOperationException("Preview query is empty");
        }

        var selectTablePattern = @"^\s*SELECT\s+TOP\s+(?<top>\d+)\s+\*\s+FROM\s+(?:\[(?<table>[^\]]+)\]|(?<table>[^\s]+))\s*;?$";
        // The trailing semicolon is stripped before matching; a "SELECT TOP n * FROM x" query is
        // not sent to the query endpoint but turned into a GET of the table name, without its
        // brackets, as a relative path, and at most n of the rows it returns are kept.
        var match = Regex.Match(trimmedSql.TrimEnd(';'), selectTablePattern, RegexOptions.IgnoreCase);
        if (match.Success)
        {
            // The table name captured by the regex is used directly as a relative path, so it is
            // not passed through the column-path template or escaped.
            using var tableDoc = await GetJsonAsync(match.Groups["table"].Value).ConfigureAwait(false);
            var rows = ParseQueryResult(StringTable.QueryResultTableName(), tableDoc.RootElement);
            // Removing at index top repeatedly trims the tail until exactly top rows remain; TOP 0
            // clears every row.
            if (int.TryParse(match.Groups["top"].Value, out var top)) while (rows.Rows.Count > top) rows.Rows.RemoveAt(top);
            return rows;
        }

        var path = ConfigReader.GetFirstValue(_optionsMap, "QueryPath", "SqlPath", "ExecuteQueryPath") ?? StringTable.DefaultQueryPath();
        var bodyName = ConfigReader.GetFirstValue(_optionsMap, "QueryBodyName")
                       ?? StringTable.DefaultQueryBodyName();
        // The body holds the SQL text under a configurable property name plus this data source's
        // name under the scope field.
        var scopeBody = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            [bodyName] = trimmedSql,
            [StringTable.ScopeField()] = _name
        };
        var serializedBody = JsonSerializer.Serialize(scopeBody);
        using var content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(ToRelativePath(path), content).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Non-success responses throw with the status code, reason phrase and response body
            // included in the message.
            throw new HttpRequestException($"[ExtendedSaaSAdapter] Request failed ({(int)response.StatusCode} {response.ReasonPhrase}): {text}");
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            // An empty success body becomes a one-line table instead of an empty DataTable.
            return DataTableBuilder.FromLines(new[] { StringTable.EmptyResultText() });
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            return ParseQueryResult(StringTable.QueryResultTableName(), doc.RootElement);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON is returned verbatim as a single-line table rather
            // than failing the query.
            return DataTableBuilder.FromLines(new[] { text });
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private string TablesPath()
    {
        // Shared by TestConnectionAsync and GetTablesAsync, so both hit the same endpoint unless a
        // separate test path is configured.
        return ConfigReader.GetFirstValue(_optionsMap, "TablesPath", "ListTablesPath", "TablesEndpoint") ?? StringTable.DefaultTablesPath();
    }

    /// <summary>
    /// Reads the whole body as text before checking the status, so error messages can include it;
    /// the caller must dispose the returned JsonDocument.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string path)
    {
        using var response = await _httpClient.GetAsync(ToRelativePath(path)).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"[ExtendedSaaSAdapter] Request failed ({(int)response.StatusCode} {response.ReasonPhrase}): {text}");
        }

        return JsonDocument.Parse(text);
    }

    private static string ToRelativePath(string path)
    {
        // Null or blank input becomes an empty path, which resolves to the base address itself;
        // leading slashes are stripped so "/tables" stays under the base path instead of resolving
        // from the host root.
        var trimmed = (path ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        return trimmed.TrimStart('/');
    }

    private static string BuildRelativeTableTemplatePath(string template, TableInfo table)
    {
        var schema = table.Schema ?? string.Empty;
        var table_name = table.Name ?? string.Empty;
        // Values are URI-escaped before substitution, so a name like "my table" becomes
        // "my%20table"; braces are escaped too, so an inserted value cannot form a new
        // placeholder.
        var escapedSchema = Uri.EscapeDataString(schema);
        var escapedTable = Uri.EscapeDataString(table_name);
        // The qualified form joins schema and name with a separator and escapes the whole result,
        // so that separator is escaped as well if it is a reserved character; with a blank schema
        // it is just the escaped name.
        var escapedQualified = Uri.EscapeDataString(string.IsNullOrWhiteSpace(schema) ? table_name : schema + StringTable.Text077() + table_name);

        // Placeholders match case-insensitively, so {Table} and {TABLE} are replaced as well.
        return (template ?? string.Empty)
            .Replace("{schema}", escapedSchema, StringComparison.OrdinalIgnoreCase)
            .Replace("{table}", escapedTable, StringComparison.OrdinalIgnoreCase)
            .Replace("{qualified}", escapedQualified, StringComparison.OrdinalIgnoreCase);
    }

    private static JsonElement? TryReadArray(JsonElement root, params string[] propertyNames)
    {
        // A root that is already an array is returned as-is, which means the property names only
        // matter for object roots.
        if (root.ValueKind == JsonValueKind.Array)
        {
            return root;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var propertyName in propertyNames)
        {
            if (TryGetProperty(root, propertyName, out var value) && value.ValueKind == JsonValueKind.Array)
            {
                return value;
            }
        }

        // Looks one level deep only: each wrapper object is searched with the same names in order,
        // but arrays nested further down are not found.
        foreach (var wrapperName in new[] { "result", StringTable.Text096(), StringTable.WrapperPropertyName() })
        {
            if (TryGetProperty(root, wrapperName, out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
            {
                foreach (var propertyName in propertyNames)
                {
                    if (TryGetProperty(wrapped, propertyName, out var nested) && nested.ValueKind == JsonValueKind.Array)
                    {
                        return nested;
                    }
                }
            }
        }

        return null;
    }

    private static DataTable ParseQueryResult(string tableName, JsonElement root)
    {
        // A bare array, a named array or a wrapped array becomes rows; otherwise an object root
        // becomes a single row, and any other value becomes a single cell.
        var array = TryReadArray(root, "rows", "data", StringTable.Text059(), "records", "result", "dataset");
        if (array is not null)
        {
            if (array.Value.ValueKind == JsonValueKind.Array)
            {
                var items = array.Value.EnumerateArray().ToList();
                // All() is true for an empty array, so an empty result goes through
                // FromDictionaries with no items.
                if (items.All(item => item.ValueKind == JsonValueKind.Object))
                {
                    return DataTableBuilder.FromDictionaries(tableName, items, 200);
                }

                // Mixed or scalar arrays become a single object-typed column with one row per
                // element, and JSON null maps to DBNull.
                var table = new DataTable(tableName);
                table.Columns.Add(StringTable.Text059(), typeof(object));
                foreach (var item in items)
                {
                    table.Rows.Add(DataTableBuilder.ToObjectValue(item) ?? DBNull.Value);
                }

                return table;
            }
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            return DataTableBuilder.FromDictionaries(tableName, [root], 200);
        }

        var fallback = new DataTable(tableName);
        fallback.Columns.Add(StringTable.Text059(), typeof(object));
        fallback.Rows.Add(DataTableBuilder.ToObjectValue(root) ?? DBNull.Value);
        return fallback;
    }

    /// <summary>
    /// Linear scan of the object with a case-insensitive name comparison; if a payload repeats a
    /// name in different casing, the first occurrence wins, and non-object roots always return
    /// false.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement item)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    item = property.Value;
                    return true;
                }
            }
        }

        item = default;
        return false;
    }

    /// <summary>
    /// The first name that is present with a string, number or boolean value wins; a null, object
    /// or array value falls through to the next name, and if none match the result is an empty
    /// string, never null.
    /// </summary>
    private static string ReadString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetProperty(root, name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString()?.Trim() ?? string.Empty;
            }

            if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                // Numbers and booleans keep their raw JSON text, so 42 becomes "42" and true
                // becomes "true".
                return value.ToString();
            }
        }

        return string.Empty;
    }

    private static int? ReadOrdinal(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetProperty(root, name, out var value))
            {
                continue;
            }

            // A number that does not fit an Int32, such as 1.5, is skipped and the next name is
            // tried.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number;
            }

            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var stringNumber))
            {
                return stringNumber;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON booleans, integers (0 is false, any other value is true), strings that
    /// bool.TryParse understands, and fixed marker strings; an unrecognised value moves on to the
    /// next name, and fallback is used only when no name yields a value.
    /// </summary>
    private static bool ReadBool(JsonElement root, bool fallback, params string[] names)
    {
        foreach (var name in names)
        {
            if (!TryGetProperty(root, name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (value.ValueKind == JsonValueKind.False)
            {
                return false;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number != 0;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var str = value.GetString();
                if (bool.TryParse(str, out var parsed))
                {
                    return parsed;
                }

                if (str == StringTable.Text365() || str?.Equals(StringTable.Text366(), StringComparison.OrdinalIgnoreCase) == true)
                {
                    return true;
                }

                if (str == StringTable.NegativeNullableMarker() || str?.Equals(StringTable.NegativeNullableMarkerText(), StringComparison.OrdinalIgnoreCase) == true)
                {
                    return false;
                }
            }
        }

        return fallback;
    }

    private static string? NormalizeNull(string? value)
    {
        // Blank reference names become null, so a foreign-key target that is absent and one given
        // as "" look the same to callers.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static async Task<string> FetchClientCredentialsTokenAsync(string tokenUrl, string? clientId, string? clientSecret, string? scope)
    {
        // Uses its own short-lived client with a fixed 60-second timeout, separate from the data
        // client and its configured timeout.
        using var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        var body = new Dictionary<string, string>
        {
            ["grant_type"] = StringTable.TokenGrantType(),
            ["client_id"] = clientId ?? string.Empty,
            ["client_secret"] = clientSecret ?? string.Empty
        };
        // Scope is sent only when it is non-blank; the other fields are always sent, with null
        // values replaced by empty strings.
        if (!string.IsNullOrWhiteSpace(scope))
        {
            body["scope"] = scope!;
        }

        using var content = new FormUrlEncodedContent(body);
        using var response = await http.PostAsync(tokenUrl, content).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"[ExtendedSaaSAdapter] Token endpoint failed ({(int)response.StatusCode} {response.ReasonPhrase}): {json}");
        }

        using var doc = JsonDocument.Parse(json);
        // The response must contain the token property as a non-blank string, matched
        // case-insensitively; anything else is an error, even when the HTTP status was successful.
        if (!TryGetProperty(doc.RootElement, StringTable.TokenPropertyName(), out var tokenElement) || tokenElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(tokenElement.GetString()))
        {
            throw new InvalidOperationException("[ExtendedSaaSAdapter] Token endpoint returned no token payload");
        }

        return tokenElement.GetString()!;
    }
}
