/*
 * Turns a custom source's connection text into a ConnectionResult. DetectAsync first strips the
 * file prefixes. When what remains exists on disk, it classifies it as a folder or by its
 * extension. Otherwise ParseEndpoint extracts a host and an optional port, and each candidate port
 * is tried with the MySQL probe, then the PostgreSQL probe, then a plain TCP check that names the
 * type from KnownPorts. Result builds every outcome: a configured type overrides Type, while
 * DetectedType and the localized Status keep what detection found.
 */
using System.Data.Common;

namespace DataSourceExplorer;

/// <summary>What detection found for a custom source's connection text.</summary>
public sealed class ConnectionResult
{
    /// <summary>The type the source is used as: the configured one when given, else the detected one.</summary>
    public DataSourceType Type { get; init; }
    public DataSourceType DetectedType { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Evidence { get; init; } = string.Empty;
    public bool Reachable { get; init; }
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? SuggestedConnectionString { get; init; }
}

/// <summary>
/// Detects what a connection text points at: a file or folder, or a host whose port answers; MySQL/MariaDB and
/// PostgreSQL are told apart by their handshakes (the discovery probes), other servers by their well-known port.
/// </summary>
public static class EndpointDetector
{
    /// <summary>
    /// Order matters here. With no port given, the candidates are tried in this order and the first
    /// answer wins. The table also maps a listening port back to its type at the TCP fallback.
    /// </summary>
    private static readonly (int Port, DataSourceType Type)[] KnownPorts =
    [
        (3306, DataSourceType.MySql), (5432, DataSourceType.PostgreSql), (1433, DataSourceType.SqlServer), (1521, DataSourceType.Oracle),
        (6379, DataSourceType.Redis), (27017, DataSourceType.MongoDB), (9200, DataSourceType.Elasticsearch), (5984, DataSourceType.CouchDB),
        (8086, DataSourceType.InfluxDB), (9042, DataSourceType.Cassandra), (7687, DataSourceType.Neo4j), (50000, DataSourceType.Db2)
    ];

    public static async Task<ConnectionResult> DetectAsync(string input, DataSourceType? configuredType, CancellationToken cancellationToken = default)
    {
        var text = (input ?? string.Empty).Trim();
        var path = text.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? text[8..] : text;
        // The connection strings suggested below are read back as their path, so a saved source detects the same again.
        foreach (var prefix in new[] { "folder:", "file:", "Data Source=" })
            path = path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path[prefix.Length..].Trim() : path;
        // An empty path skips the disk check, so blank input goes on to ParseEndpoint, which finds
        // no host in it.
        if (path.Length > 0 && (File.Exists(path) || Directory.Exists(path)))
        {
            // A folder is recognised before any extension is looked at. An existing file with an
            // unlisted extension, such as ".csv", is treated as FileSystem.
            var fileType = Directory.Exists(path) ? DataSourceType.FileSystem : Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".db" or ".sqlite" or ".sqlite3" => DataSourceType.SQLite,
                ".xlsx" or ".xlsm" or ".xls" => DataSourceType.ExcelWorkbook,
                ".accdb" or ".mdb" => DataSourceType.MsAccess,
                _ => DataSourceType.FileSystem
            };
            // The file system connector reads a folder as "folder:<path>" and a single file as "file:<path>".
            return Result(configuredType, fileType, true, null, null, path, fileType switch
            {
                DataSourceType.SQLite => "Data Source=" + path,
                DataSourceType.FileSystem => (Directory.Exists(path) ? "folder:" : "file:") + path,
                _ => null
            });
        }

        var (host, port) = ParseEndpoint(text);
        if (string.IsNullOrWhiteSpace(host))
            return Result(configuredType, DataSourceType.Unknown, false, null, null, text, null);

        // An explicit port is the only candidate. Otherwise the table is filtered: no configured
        // type tries all twelve ports in order, PostgreSql tries only 5432, and MariaDb, which is
        // not in the table, is given MySQL's 3306. Any other configured type missing from the
        // table leaves no candidates, so the method ends unreachable.
        var candidates = port is int given
            ? [given]
            : KnownPorts.Where(known => configuredType is null || known.Type == configuredType || (configuredType == DataSourceType.MariaDb && known.Port == 3306)).Select(known => known.Port).ToArray();
        foreach (var candidate in candidates)
        {
            // Cancellation is checked only between candidates; neither the probes nor the TCP
            // check receive the token.
            cancellationToken.ThrowIfCancellationRequested();
            var endpoint = host + ":" + candidate;
            // The PostgreSQL probe runs only when the MySQL probe finds nothing. A probe counts as
            // a hit when any node it returns has a child.
            var probed = await ProbeAsync(new MySqlProbeDiscoveryProvider(), TargetKind.Target, endpoint).ConfigureAwait(false)
                ?? await ProbeAsync(new PostgreSqlProbeDiscoveryProvider(), TargetKind.Ip, endpoint).ConfigureAwait(false);
            // Key=value input keeps the user's own connection string, so a suggested one is
            // offered only for bare hosts, URLs or host:port text.
            if (probed is not null)
                return Result(configuredType, probed.Type, true, host, candidate, probed.Description,
                    text.Contains('=') ? null : probed.ConnectionString);

            // When neither handshake answers, a port that merely accepts TCP is named from the
            // table. An open 6379, for example, reports Redis without any protocol check.
            if (await LocalWindowsDiscoveryProvider.IsTcpListeningAsync(host, candidate, 1200).ConfigureAwait(false))
            {
                // For an explicit port that is not in the table, FirstOrDefault returns the
                // default tuple, so Type is the enum's default value.
                var known = KnownPorts.FirstOrDefault(item => item.Port == candidate).Type;
                return Result(configuredType, known, true, host, candidate, endpoint, null);
            }
        }
        // Port here is the parsed one, null when none was given, not the last candidate tried.
        return Result(configuredType, DataSourceType.Unknown, false, host, port, host, null);
    }

    /// <summary>Host and port from key=value pairs (Server, Host, Data Source, Address; Port), a URL, or host[:port].</summary>
    private static (string? Host, int? Port) ParseEndpoint(string text)
    {
        // Any '=' selects key=value parsing, so a URL with a query string is also read as a
        // connection string.
        if (text.Contains('='))
        {
            var builder = new DbConnectionStringBuilder();
            // Text the builder rejects yields no host at all; it does not fall through to the URL
            // or host:port forms.
            try { builder.ConnectionString = text; } catch (ArgumentException) { return (null, null); }
            // Returns the value of the first listed key that is present and not blank, so Server
            // wins over Host when both are set.
            string? Get(params string[] keys) => keys.Where(builder.ContainsKey).Select(key => builder[key]?.ToString()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            var server = Get("Server", "Host", "Data Source", "Address", "Addr", "Network Address");
            if (server is null) return (null, null);
            server = server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? server[4..] : server;
            int? port = int.TryParse(Get("Port"), out var keyPort) ? keyPort : null;
            // A comma becomes a colon and the result is parsed again by the branches below, so
            // "tcp:db1,1433" is handled as "db1:1433".
            var (host, embedded) = ParseEndpoint(server.Replace(',', ':'));
            // A backslash instance suffix is dropped, so "db1\SQLEXPRESS" gives "db1". An explicit
            // Port key wins over a port found inside the server value.
            return (host?.Split('\\')[0], port ?? embedded);
        }
        // Only text that contains "://" and yields a host counts as a URL. A URL on its scheme's
        // default port gives a null port.
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) && text.Contains("://"))
            return (uri.Host, uri.IsDefaultPort ? null : uri.Port);
        if (PostgreSqlProbeDiscoveryProvider.TryParseEndpoint(text, out var parsedHost, out var parsedPort))
            return (parsedHost, parsedPort);
        // Whatever remains is taken whole as the host name, unless it contains a space, in which
        // case there is no host.
        return (text.Contains(' ') ? null : text, null);
    }

    private static async Task<DataSourceNode?> ProbeAsync(IDataSourceDiscoveryProvider provider, TargetKind kind, string endpoint)
    {
        var nodes = await provider.DiscoverAsync(new DiscoveryRequest { Kind = kind, Target = endpoint }).ConfigureAwait(false);
        // This is the first child of any returned node, or null when the provider returns no
        // children.
        return nodes.SelectMany(node => node.Children).FirstOrDefault();
    }

    /// <summary>
    /// Status names the detected type whenever there is one, even when a configured type overrides
    /// Type. Otherwise it only says whether the endpoint was reachable.
    /// </summary>
    private static ConnectionResult Result(DataSourceType? configuredType, DataSourceType detected, bool reachable, string? host, int? port, string evidence, string? suggested) => new()
    {
        Type = configuredType ?? detected,
        DetectedType = detected,
        Reachable = reachable,
        Host = host,
        Port = port,
        Evidence = evidence,
        SuggestedConnectionString = suggested,
        Status = detected != DataSourceType.Unknown
            ? string.Format(LocalizationManager.Instance["EndpointDetected"], detected)
            : LocalizationManager.Instance[reachable ? "EndpointReachableUnknown" : "EndpointNotReachable"]
    };
}
