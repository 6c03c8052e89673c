/*
 * Finds MySQL-compatible servers by connecting over TCP to each candidate port and reading the
 * greeting packet the server sends first, without logging in. ResolveTargets turns the request
 * into one host and a port list. ProbeMySqlServerVersionAsync reads the greeting through
 * ReadExactAsync and extracts the version text. DiscoverAsync turns each answering port into a
 * node and nests all of them under one group, so the result is either that single group or empty.
 */
using System.Net.Sockets;
using System.Text;

namespace DataSourceExplorer;

public sealed class MySqlProbeDiscoveryProvider : IDataSourceDiscoveryProvider
{
    public string Name => "MySQL Local Probe";

    public bool CanHandle(DiscoveryRequest request) => request.Kind is TargetKind.LocalMachine or TargetKind.Target;

    public async Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        var (host, ports) = ResolveTargets(request);
        var found = new List<DataSourceNode>();

        // Ports are probed one after another, each with its own 1200 ms budget, so an unreachable
        // host can cost that much per port.
        foreach (var port in ports.Distinct())
        {
            var probe = await ProbeMySqlServerVersionAsync(host, port, timeoutMs: 1200);
            if (probe is null) continue;

            // Only a version string containing "mariadb", in any letter case, is labelled MariaDB;
            // every other answer counts as MySQL.
            var dbms = probe.ServerVersion.Contains("mariadb", StringComparison.OrdinalIgnoreCase)
                ? DataSourceType.MariaDb
                : DataSourceType.MySql;

            var node = new DataSourceNode
            {
                DisplayName = $"{(dbms == DataSourceType.MariaDb ? "MariaDB" : "MySQL")} @ {host}:{port}",
                Type = dbms,
                Kind = "Instance",
                Subtitle = "Discovered via native MySQL handshake",
                Description = $"Binary-probed MySQL-compatible endpoint ({probe.ServerVersion}).",
                ConnectionString = BuildConnectionString(host, port)
            };
            node.Properties["Host"] = host;
            node.Properties["Port"] = port.ToString();
            node.Properties["ServerVersion"] = probe.ServerVersion;
            node.Properties["Probe"] = "TCP handshake";
            found.Add(node);
        }

        // Returning an empty list rather than an empty group means callers see nothing when no
        // port answered.
        if (found.Count == 0) return [];

        var group = new DataSourceNode
        {
            DisplayName = request.Kind == TargetKind.LocalMachine ? "Discovered MySQL (Local Probe)" : "Discovered MySQL (Target Probe)",
            Type = DataSourceType.MySql,
            Kind = "Discovery",
            Subtitle = "Binary TCP probe",
            Description = "Detected by native MySQL handshake response"
        };
        group.Children.AddRange(found);

        return [group];
    }

    private static (string Host, IEnumerable<int> Ports) ResolveTargets(DiscoveryRequest d)
    {
        if (d.Kind == TargetKind.LocalMachine) return ("127.0.0.1", [3306, 33060]);

        // A null target falls back to the loopback address; only an explicit port in the target
        // narrows probing to that one port.
        var raw = (d.Target ?? "127.0.0.1").Trim();
        if (TryParseHostPort(raw, out var host, out var port)) return (host, [port]);
        return (raw, [3306, 33060]);
    }

    private static bool TryParseHostPort(string raw, out string host, out int port)
    {
        host = raw; port = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // A bracketed form such as "[::1]:3307" gives host "::1" and port 3307; the check i > 1
        // rejects an empty host like "[]:3307".
        if (raw.StartsWith("[", StringComparison.Ordinal) && raw.Contains("]:", StringComparison.Ordinal))
        {
            var i = raw.LastIndexOf("]:", StringComparison.Ordinal);
            if (i > 1 && int.TryParse(raw[(i + 2)..], out port)) { host = raw[1..i]; return true; }
            return false;
        }

        var idx = raw.LastIndexOf(':');
        // Rejects a leading or trailing colon and any string with more than one colon, so a bare
        // address like "::1" stays whole and gets the default ports.
        if (idx <= 0 || idx == raw.Length - 1 || raw.Count(c => c == ':') > 1) return false;
        if (!int.TryParse(raw[(idx + 1)..], out port)) return false;
        host = raw[..idx];
        return true;
    }

    private static string BuildConnectionString(string host, int port) => $"Server={host};Port={port};Database=mysql;Uid=root;TreatTinyAsBoolean=true;";

    private sealed record ServerProbeResult(string ServerVersion);

    private static async Task<ServerProbeResult?> ProbeMySqlServerVersionAsync(string host, int port, int timeoutMs)
    {
        try
        {
            // One token covers the connect and both reads, so the whole probe shares the timeout;
            // cancellation throws and the catch turns it into null.
            using var cts = new CancellationTokenSource(timeoutMs);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            using var stream = tcp.GetStream();

            var header = await ReadExactAsync(stream, 4, cts.Token);
            if (header is null) return null;

            // The first three header bytes are a little-endian payload length and the fourth is
            // not used; for example, 0x4A 0x00 0x00 gives 74.
            var payloadLen = header[0] | (header[1] << 8) | (header[2] << 16);
            // A length outside 1..4096 means the reply is not treated as a greeting, and nothing
            // more is read.
            if (payloadLen <= 0 || payloadLen > 4096) return null;

            var payload = await ReadExactAsync(stream, payloadLen, cts.Token);
            if (payload is null || payload.Length == 0) return null;

            if (payload[0] != 0x0A) return null; // HandshakeV10
            // The version is the NUL-terminated text after the first byte; without a NUL, at most
            // 127 bytes are taken.
            var nul = Array.IndexOf(payload, (byte)0, 1);
            if (nul < 0) nul = Math.Min(payload.Length, 128);

            var version = Encoding.UTF8.GetString(payload, 1, Math.Max(0, nul - 1)).Trim();
            return string.IsNullOrWhiteSpace(version) ? null : new ServerProbeResult(version);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<byte[]?> ReadExactAsync(NetworkStream s, int size, CancellationToken ct)
    {
        var buf = new byte[size];
        var readTotal = 0;
        while (readTotal < size)
        {
            var n = await s.ReadAsync(buf, readTotal, size - readTotal, ct);
            // A zero-byte read means the peer closed before sending the full count, which the
            // caller sees as null.
            if (n <= 0) return null;
            readTotal += n;
        }
        return buf;
    }
}
