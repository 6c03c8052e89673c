/*
 * Forwards data-source operations to a remote engine as JSON POST requests over one shared
 * HttpClient, which carries the base address, timeout and optional API key header. CanHandle and
 * the three-argument GetSampleQuery record each connection string's type in a dictionary keyed by
 * its SHA-256 hex hash and in an async-local current key. TestConnectionAsync, ListTablesAsync,
 * ListColumnsAsync and QueryAsync recover the type through ResolveType, so one of those two
 * methods must first see the same string or the later call throws. Each request first rewrites
 * loopback hosts in the connection string, then goes through PostAsync, which turns error
 * statuses, connection failures and timeouts into InvalidOperationException or TimeoutException.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

public sealed class RemoteDseConnector : IDataSourceConnector, IDisposable
{
    private readonly ContainerEngineSettings _settings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Keyed by connection-string fingerprint. Entries are added or overwritten but never removed,
    /// so a string seen again with another type takes the newer type.
    /// </summary>
    private readonly ConcurrentDictionary<string, DataSourceType> _connectionTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-async-flow fallback read by ResolveType and by the one-argument GetSampleQuery.
    /// </summary>
    private readonly AsyncLocal<ConnectionKey?> _current = new();
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public RemoteDseConnector(ContainerEngineSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Enums travel as camelCase strings, so DuckDb is written as "duckDb". Numeric enum values
        // are still accepted when reading.
        _jsonOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true));
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_settings.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds)
        };

        if (!string.IsNullOrWhiteSpace(_settings.ApiKey))
        {
            // Added to every request only when a key is configured. A blank key sends no header.
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(DseContainerProtocol.ApiKeyHeader, _settings.ApiKey);
        }
    }

    public string Name => "Remote DSE container";

    public bool CanHandle(DataSourceType type, string connectionString)
    {
        // Nothing is recorded when the settings do not route this type, so the connection is left
        // to another connector.
        if (!_settings.ShouldRoute(type))
        {
            return false;
        }

        var safeConnectionString = connectionString ?? string.Empty;
        // A null string is stored as empty, so null and "" share one fingerprint and one type.
        _connectionTypes[ConnectionFingerprint(safeConnectionString)] = type;
        _current.Value = new ConnectionKey(type, safeConnectionString);
        return true;
    }

    public async Task<bool> TestConnectionAsync(string connectionString)
    {
        // Throws unless CanHandle or GetSampleQuery has already recorded this exact string.
        var type = ResolveType(connectionString);
        var response = await PostAsync<DseConnectorRequest, DseTestConnectionResponse>(DseContainerProtocol.TestConnectionPath, new DseConnectorRequest
        {
            Type = type,
            ConnectionString = PrepareConnectionStringForContainer(type, connectionString)
        }).ConfigureAwait(false);
        return response.Success;
    }

    public async Task<IReadOnlyList<TableInfo>> ListTablesAsync(string connectionString)
    {
        var type = ResolveType(connectionString);
        var response = await PostAsync<DseConnectorRequest, DseTablesResponse>(DseContainerProtocol.TablesPath, new DseConnectorRequest
        {
            Type = type,
            ConnectionString = PrepareConnectionStringForContainer(type, connectionString)
        }).ConfigureAwait(false);
        return response.Tables;
    }

    public async Task<IReadOnlyList<ColumnInfo>> ListColumnsAsync(string connectionString, TableInfo table)
    {
        var type = ResolveType(connectionString);
        var response = await PostAsync<DseColumnsRequest, DseColumnsResponse>(DseContainerProtocol.ColumnsPath, new DseColumnsRequest
        {
            Type = type,
            ConnectionString = PrepareConnectionStringForContainer(type, connectionString),
            Table = table
        }).ConfigureAwait(false);
        return response.Columns;
    }

    public async Task<DataTable> QueryAsync(string connectionString, string sql)
    {
        var type = ResolveType(connectionString);
        var response = await PostAsync<DseQueryRequest, DseQueryResponse>(DseContainerProtocol.QueryPath, new DseQueryRequest
        {
            Type = type,
            ConnectionString = PrepareConnectionStringForContainer(type, connectionString),
            Sql = sql ?? string.Empty
        }).ConfigureAwait(false);

        // Truncation is only logged and the partial rows are still decoded, for example 1000 rows
        // kept out of 250000 source rows.
        if (response.Truncated)
        {
            AppLog.Warn("RemoteDseConnector",
                "DSE container query result was truncated to {0} rows from {1} source rows.",
                response.Rows.Count,
                response.SourceRowCount);
        }

        return DseQueryWireCodec.Decode(response);
    }

    public string GetSampleQuery(TableInfo? table)
    {
        // With no key set earlier in this flow, the generic query is built locally with the table
        // name inserted unquoted.
        var current = _current.Value;
        if (current is null)
        {
            return table is null ? "SELECT * FROM TableName" : $"SELECT * FROM {table.Name}";
        }

        return GetSampleQuery(current.Type, current.ConnectionString, table);
    }

    public string GetSampleQuery(DataSourceType type, string connectionString, TableInfo? table)
    {
        // Records the type the same way CanHandle does, so this overload also enables the later
        // async calls for this string.
        _connectionTypes[ConnectionFingerprint(connectionString ?? string.Empty)] = type;
        _current.Value = new ConnectionKey(type, connectionString ?? string.Empty);

        try
        {
            // Blocks on the async post. Any failure, including an unreachable engine, a timeout or
            // an error status, returns the generic query instead of throwing.
            var response = PostAsync<DseSampleQueryRequest, DseSampleQueryResponse>(DseContainerProtocol.SampleQueryPath, new DseSampleQueryRequest
            {
                Type = type,
                ConnectionString = PrepareConnectionStringForContainer(type, connectionString),
                Table = table
            }).GetAwaiter().GetResult();
            return response.Sql;
        }
        catch
        {
            return table is null ? "SELECT * FROM TableName" : $"SELECT * FROM {table.Name}";
        }
    }

    public async Task<DseContainerHealthResponse?> GetHealthAsync()
    {
        // Unlike PostAsync, an error status gives null here, and transport exceptions from
        // HttpClient reach the caller unchanged.
        using var response = await _httpClient.GetAsync(DseContainerProtocol.HealthPath).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<DseContainerHealthResponse>(_jsonOptions).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string relativeUri, TRequest request)
    {
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(relativeUri, request, _jsonOptions).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The InvalidOperationException from ReadErrorAsync is not caught by the handlers
                // below, so the engine's message reaches the caller.
                throw await ReadErrorAsync(response).ConfigureAwait(false);
            }

            var payload = await response.Content.ReadFromJsonAsync<TResponse>(_jsonOptions).ConfigureAwait(false);
            // A literal JSON null body deserializes to null and becomes this exception.
            return payload ?? throw new InvalidOperationException("The containerized data source engine returned an empty response.");
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"The containerized data source engine is unavailable at {_settings.BaseUrl}. Start it with Scripts\\Start-DataSourceEngine.ps1 or disable remote DSE routing.", ex);
        }
        catch (TaskCanceledException ex)
        {
            throw new TimeoutException($"The containerized data source engine did not respond within {_settings.TimeoutSeconds} seconds.", ex);
        }
    }

    /// <summary>
    /// Prefers a "message" property over "error", then the "detail" of the engine's problem body.
    /// A body that is not JSON, or a property that is not a string, falls back to the status-code text.
    /// </summary>
    private static async Task<Exception> ReadErrorAsync(HttpResponseMessage response)
    {
        var message = string.Empty;
        try
        {
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A root that is an array or scalar makes TryGetProperty throw, which the catch below
            // also absorbs.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("message", out var messageElement))
            {
                message = messageElement.GetString() ?? string.Empty;
            }
            else if (document.RootElement.TryGetProperty("error", out var errorElement))
            {
                message = errorElement.GetString() ?? string.Empty;
            }
            else if (document.RootElement.TryGetProperty("detail", out var detailElement))
            {
                message = detailElement.GetString() ?? string.Empty;
            }
        }
        catch
        {
            // Fall back to the status code.
        }

        // For example, a 502 with an empty body yields "returned HTTP 502 BadGateway."
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"The containerized data source engine returned HTTP {(int)response.StatusCode} {response.StatusCode}.";
        }

        // 401 and 403 get fixed texts that discard the body's message. Every other status appends
        // the extracted or fallback message.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new InvalidOperationException("The containerized data source engine rejected the API key."),
            HttpStatusCode.Forbidden => new InvalidOperationException("The containerized data source engine denied the request."),
            _ => new InvalidOperationException("The containerized data source engine failed: " + message)
        };
    }

    private static string PrepareConnectionStringForContainer(DataSourceType type, string connectionString)
    {
        var value = connectionString ?? string.Empty;
        // Blank strings, and strings for DuckDb and Firebird5, pass through unchanged.
        if (string.IsNullOrWhiteSpace(value) || type is DataSourceType.DuckDb or DataSourceType.Firebird5)
        {
            return value;
        }

        // Loopback names are meaningless inside the DSE container, so route them to the container host.
        value = Regex.Replace(value, @"(?i)((?:Server|Data Source|Host|Addr|Address|Network Address)=(?:tcp:)?)(localhost|127\.0\.0\.1|::1)",
            "$1host.docker.internal");
        value = Regex.Replace(value, @"(?i)((?:Uri|Endpoint)=https?://)(localhost|127\.0\.0\.1|::1)",
            "$1host.docker.internal");
        // The key and scheme are captured separately and written back around the new host, giving
        // the same shape as the Uri/Endpoint rewrite.
        value = Regex.Replace(value, @"(?i)(BaseUrl)=(https?://)(localhost|127\.0\.0\.1|::1)",
            "$1=$2host.docker.internal");
        return value;
    }

    private DataSourceType ResolveType(string connectionString)
    {
        var safeConnectionString = connectionString ?? string.Empty;
        var fingerprint = ConnectionFingerprint(safeConnectionString);
        // The fingerprint lookup runs first, so a string recorded in any async flow resolves here.
        if (_connectionTypes.TryGetValue(fingerprint, out var type))
        {
            return type;
        }

        var current = _current.Value;
        // Fallback compares the raw strings ordinally and only covers a string recorded earlier in
        // this same flow.
        if (current is not null && string.Equals(current.ConnectionString, safeConnectionString, StringComparison.Ordinal))
        {
            return current.Type;
        }

        throw new InvalidOperationException("The containerized data source engine cannot infer the data source type for this connection string. Connect through DataSourceConnectionService or disable remote DSE routing.");
    }

    /// <summary>
    /// Yields 64 uppercase hex characters. Strings differing only in case or whitespace get
    /// different keys.
    /// </summary>
    private static string ConnectionFingerprint(string connectionString)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(connectionString ?? string.Empty)));

    private sealed record ConnectionKey(DataSourceType Type, string ConnectionString);
}
