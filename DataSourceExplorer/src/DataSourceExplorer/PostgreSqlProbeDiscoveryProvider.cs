/*
 * Finds PostgreSQL servers by opening a TCP connection, sending a fixed packet and accepting a
 * one-byte reply of 'S' or 'N'. DiscoverAsync gets a host and port from ResolveTargets, which uses
 * TryParseEndpoint for IP targets. Local requests are widened to several loopback names by
 * GetLocalHosts. Each host and port pair is probed in turn by IsPostgreSqlServerAsync, and every
 * endpoint that answers is grouped under one root node.
 */
using System.Globalization;
using System.Net.Sockets;

namespace DataSourceExplorer;

public sealed class PostgreSqlProbeDiscoveryProvider : IDataSourceDiscoveryProvider
{
    private const int PostgreSqlPort = 5432;
    /// <summary>
    /// One budget covers connect, write and read together. Probes run one after another, so a local
    /// request with three hosts can wait about 5.4 seconds in total.
    /// </summary>
    private const int connectTimeoutMilliseconds = 1800;
    /// <summary>
    /// Sent unchanged on every probe; only one byte of the reply is read back.
    /// </summary>
    private static readonly byte[] SslRequestPacket =
    [
        0x00, 0x00, 0x00, 0x08,
        0x04, 0xD2, 0x16, 0x2F
    ];

    public string Name => "PostgreSQL probe we";

    public bool CanHandle(DiscoveryRequest request)
    {
        // Any other target kind returns false here.
        return request.Kind is TargetKind.Local or TargetKind.Ip;
    }

    public async Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        var (host, ports, isKnownEndpoint) = ResolveTargets(request);
        // An IP request with a blank target resolves to an empty host, so nothing is probed.
        if (string.IsNullOrWhiteSpace(host))
        {
            return [];
        }

        // For local requests the host from ResolveTargets is discarded in favour of the loopback
        // list.
        var candidateHosts = request.Kind == TargetKind.Local
            ? GetLocalHosts()
            : new[] { host };

        var nodes = new List<DataSourceNode>();
        var seenEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidateHost in candidateHosts)
        {
            foreach (var port in ports.Distinct())
            {
                // Each probe is awaited before the next starts, so total time grows with hosts
                // times ports.
                var isReachable = await IsPostgreSqlServerAsync(candidateHost, port, connectTimeoutMilliseconds).ConfigureAwait(false);
                if (!isReachable)
                {
                    continue;
                }

                var endpointKey = $"{candidateHost}:{port}";
                if (!seenEndpoints.Add(endpointKey))
                {
                    continue;
                }

                var node = new DataSourceNode
                {
                    DisplayName = $"PostgreSQL at {FormatHostEndpoint(candidateHost, port)}",
                    Type = DataSourceType.PostgreSql,
                    Kind = "PostgreSQL endpoint",
                    Subtitle = "우리 앱용 확인 회의",
                    Description = "앱이 선택한 장에 PostgreSQL의 표준 시작 신호가 올 쓴이 있는지 확인했습니다.",
                    ConnectionString = FormatProbeMessage(candidateHost, port)
                };

                node.Properties["Detected host"] = candidateHost;
                node.Properties["Detected port"] = port.ToString(CultureInfo.InvariantCulture);
                node.Properties["Registered host"] = "Detected";
                node.Properties["Check method"] = "이 컴퓨터 안에서 PostgreSQL 시작 신호 클릭~";

                nodes.Add(node);
            }
        }

        // With no answering endpoint the caller gets an empty list rather than a root with no
        // children.
        if (nodes.Count == 0)
        {
            return [];
        }

        var root = new DataSourceNode
        {
            DisplayName = request.Kind == TargetKind.Local ? "PostgreSQL detected locally" : "PostgreSQL detected at endpoint",
            Type = DataSourceType.PostgreSql,
            Kind = "PostgreSQL probe"
        };

        // Single() cannot throw here, because every branch of ResolveTargets returns exactly one
        // port.
        var subtitle = request.Kind == TargetKind.Local
            ? "Nearby present"
            : isKnownEndpoint
                ? $"1 already setup further has been asked together, port {ports.Single()}"
                : "Nearby present";

        root.Subtitle = subtitle;
        root.Description = "PostgreSQL시작할 신호다. The actual DBever does not log in and does not have database user autils.";

        // Sorting makes child order independent of probe order.
        foreach (var node in nodes.OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            root.Children.Add(node);
        }

        return [root];
    }

    internal static string FormatProbeMessage(string host, int port)
    {
        return $"Host={host};Port={port}";
    }

    /// <summary>
    /// Examples: "[::1]:5433" gives host "::1" and port 5433, and "db:5432" gives "db" and 5432.
    /// "db" or "fe80::1" return false with port 0.
    /// </summary>
    internal static bool TryParseEndpoint(string value, out string host, out int port)
    {
        host = value?.Trim() ?? string.Empty;
        port = 0;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (host.StartsWith("[", StringComparison.Ordinal) && host.Contains("]:", StringComparison.Ordinal))
        {
            var closingBracketIndex = host.LastIndexOf("]:", StringComparison.Ordinal);
            // An index of 1 means "[]:port", where the brackets hold no host.
            if (closingBracketIndex <= 1)
            {
                port = 0;
                return false;
            }

            var portText = host[(closingBracketIndex + 2)..];
            // NumberStyles.None rejects signs and spaces, so "[::1]: 5432" fails; the port must be
            // within 1 to 65535.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is <= 0 or > 65535)
            {
                port = 0;
                return false;
            }

            host = host[1..closingBracketIndex];
            return true;
        }

        // Only one colon is read as host:port. Unbracketed IPv6 text has several colons and falls
        // through to false, so ResolveTargets probes it whole on the default port.
        if (host.Count(character => character == ':') == 1)
        {
            var separatorIndex = host.LastIndexOf(':');
            if (separatorIndex <= 0 || separatorIndex == host.Length - 1)
            {
                return false;
            }

            var portText = host[(separatorIndex + 1)..];
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is <= 0 or > 65535)
            {
                port = 0;
                return false;
            }

            host = host[..separatorIndex].Trim();
            return host.Length > 0;
        }

        return false;
    }

    private static (string Host, IReadOnlyList<int> Ports, bool IsKnownEndpoint) ResolveTargets(DiscoveryRequest request)
    {
        if (request.Kind == TargetKind.Local)
        {
            // The host only needs to be non-empty to pass the check in DiscoverAsync, which
            // replaces it with the local host list.
            return ("localhost", new[] { PostgreSqlPort }, false);
        }

        var target = (request.Target ?? string.Empty).Trim();
        if (TryParseEndpoint(target, out var host, out var port))
        {
            return (host, new[] { port }, true);
        }

        // An unparsable target is kept as a bare host on the default port and reported as not a
        // known endpoint.
        return (target, new[] { PostgreSqlPort }, false);
    }

    private static string[] GetLocalHosts()
    {
        // A blank machine name is dropped, and one equal to "localhost" in any case collapses into
        // that entry.
        return new[]
        {
            "127.0.0.1",
            "localhost",
            Environment.MachineName
        }.Where(host => !string.IsNullOrWhiteSpace(host)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string FormatHostEndpoint(string host, int port)
    {
        // A host containing a colon is taken as IPv6 and bracketed, so ("::1", 5432) becomes
        // "[::1]:5432".
        return host.Contains(':')
            ? $"[{host}]:{port}"
            : $"{host}:{port}";
    }

    private static async Task<bool> IsPostgreSqlServerAsync(string host, int port, int timeoutMilliseconds)
    {
        // When the timer fires, the token cancels whichever step is running at that moment.
        using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cancellationTokenSource.Token).ConfigureAwait(false);
            using var stream = client.GetStream();

            await stream.WriteAsync(SslRequestPacket, cancellationTokenSource.Token).ConfigureAwait(false);
            var responseBuffer = new byte[1];
            var read = await stream.ReadAsync(responseBuffer, cancellationTokenSource.Token).ConfigureAwait(false);

            // A read of 0 means the peer closed the connection, and any other byte is treated as
            // not PostgreSQL.
            return read == 1 && (responseBuffer[0] == (byte)'S' || responseBuffer[0] == (byte)'N');
        }
        catch
        {
            // Refused connections, name lookup failures and timeouts all count as not reachable.
            return false;
        }
    }
}
