/*
 * Finds candidate Oracle database endpoints and returns them as a tree of DataSourceNode items
 * under one root node. Local detection first lists Docker containers and keeps those whose inspect
 * data look Oracle-like. It then probes ports 1521 and 1522 over TCP on the loopback addresses and
 * the machine name. A host-first request probes only the host, port and service parsed from the
 * request target. Docker is located by running candidate executables through a shared process
 * helper with timeouts. Container nodes and TCP nodes share one case-insensitive key set, so an
 * endpoint found twice is kept once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DataSourceExplorer;

public sealed class OracleProbeDiscoveryProvider : IDataSourceDiscoveryProvider
{
    public string Name => "Oracle Probe";

    /// <summary>
    /// Only local detection and host-first requests are accepted. Every other TargetKind is left to
    /// other providers.
    /// </summary>
    public bool CanHandle(DiscoveryRequest request)
        => request.Kind is TargetKind.DetectLocal or TargetKind.HostFirst;

    /// <summary>
    /// Steps run one after another, so a local sweep with three hosts and two closed ports can
    /// spend about 6 × 2.2 s on probes alone, plus the Docker calls. An empty result returns an
    /// empty list instead of a root with no children.
    /// </summary>
    public async Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        var results = new List<DataSourceNode>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // For DetectLocal the parsed host is ignored and the LocalHosts list is used instead. Only
        // the ports from the parsed target (1521 and 1522) apply to every local host.
        var parsedTarget = ParseHostTarget(request);
        var hosts = request.Kind == TargetKind.DetectLocal
            ? LocalHosts().ToArray()
            : [parsedTarget.host];

        // Containers are added before the TCP sweep. The two kinds of node never collide on Key,
        // because TCP nodes carry no containerName and container nodes do.
        if (request.Kind == TargetKind.DetectLocal)
        {
            foreach (var container in await DiscoverContainerCandidatesAsync().ConfigureAwait(false))
            {
                if (seen.Add(Key(container)))
                {
                    results.Add(container);
                }
            }
        }

        var ports = parsedTarget.ports.ToArray().Distinct().ToArray();
        foreach (var host in hosts)
        {
            foreach (var port in ports)
            {
                // A failed or timed-out connect just skips the port, so closed ports add nothing
                // to the result.
                if (!await ProbeTcpAsync(host, port, 2200).ConfigureAwait(false))
                {
                    continue;
                }

                // The service comes from the target text, so a local sweep always builds nodes
                // without a service.
                var node = CreateHostTcpNode(host, port, parsedTarget.service);
                if (seen.Add(Key(node)))
                {
                    results.Add(node);
                }
            }
        }

        if (results.Count == 0)
        {
            return [];
        }

        var root = new DataSourceNode
        {
            DisplayName = request.Kind == TargetKind.DetectLocal ? "Local Oracle Discovery" : "Oracle Discovery Results",
            Type = DataSourceType.Provider,
            Kind = "oracle-discovery",
            Subtitle = request.Kind == TargetKind.DetectLocal ? "container + host sweep" : "host sweep",
            Description = "Candidates are TCP-verified/readiness-checked. Center-click runs a connectivity readiness test."
        };
        // Children are ordered by display name, ignoring case, so the order in which they were
        // found does not affect the tree.
        foreach (var child in results.OrderBy(static child => child.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            root.Children.Add(child);
        }

        return [root];
    }

    private static IEnumerable<string> LocalHosts()
        => new[] { IPAddress.Loopback.ToString(), IPAddress.IPv6Loopback.ToString(), Environment.MachineName }
            .Where(static host => !string.IsNullOrWhiteSpace(host))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits a target such as "db.local:1525/ORCLPDB1" into host "db.local", port [1525] and
    /// service "ORCLPDB1". With no usable port the port defaults to 1521. A blank target falls back
    /// to ::1 on port 1521.
    /// </summary>
    private static (string host, IEnumerable<int> ports, string? service) ParseHostTarget(DiscoveryRequest request)
    {
        if (request.Kind == TargetKind.DetectLocal)
        {
            return (IPAddress.Loopback.ToString(), [1521, 1522], null);
        }

        var raw = (request.Target ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return (IPAddress.IPv6Loopback.ToString(), [1521], null);
        }

        string? service = null;
        var slashIndex = raw.LastIndexOf('/');
        // The slash must be neither the first nor the last character. "/XE" or "host/" are
        // therefore left whole and parsed as a host name with no service.
        if (slashIndex > 0 && slashIndex < raw.Length - 1)
        {
            service = raw[(slashIndex + 1)..].Trim();
            raw = raw[..slashIndex].Trim();
        }

        if (TryParseHostPort(raw, out var host, out var port))
        {
            return (host, [port], string.IsNullOrWhiteSpace(service) ? null : service);
        }

        // The text without a parsable port becomes the host unchanged. For example "::1" fails
        // TryParseHostPort because it has two colons and is returned as host "::1" on port 1521.
        return (raw, [1521], string.IsNullOrWhiteSpace(service) ? null : service);
    }

    /// <summary>
    /// Returns false when no port can be read, and host may still hold the input then. Callers use
    /// host only on true.
    /// </summary>
    private static bool TryParseHostPort(string value, out string host, out int port)
    {
        host = value;
        port = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // [::1]:1522 style
        if (value.StartsWith("[", StringComparison.Ordinal) && value.Contains("]:", StringComparison.Ordinal))
        {
            var index = value.LastIndexOf("]:", StringComparison.Ordinal);
            // Example: "[::1]:1522" gives index 4, port from "1522" and host "::1". The index > 1
            // check rejects "[]:1", which would yield an empty host.
            if (index > 1 && int.TryParse(value[(index + 2)..], out port))
            {
                host = value[1..index];
                return true;
            }

            return false;
        }

        // naive host:port style
        var colon = value.LastIndexOf(':');
        if (colon <= 0 || colon == value.Length - 1)
        {
            return false;
        }

        // IPv6 literal without brackets should not be guessed as host:port.
        if (value.Count(ch => ch == ':') > 1)
        {
            return false;
        }

        if (!int.TryParse(value[(colon + 1)..], out port))
        {
            return false;
        }

        host = value[..colon];
        return true;
    }

    /// <summary>
    /// The token source cancels the connect after timeoutMs. Cancellation, DNS failure and refusal
    /// all land in the catch and read as a closed port.
    /// </summary>
    private static async Task<bool> ProbeTcpAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static DataSourceNode CreateHostTcpNode(string host, int port, string? service)
    {
        // An IPv6 host is bracketed, as Easy Connect reads it: "[::1]:1521".
        var endpoint = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        var display = !string.IsNullOrWhiteSpace(service)
            ? $"{endpoint}/{service}"
            : endpoint;

        var connectionString = !string.IsNullOrWhiteSpace(service)
            ? $"Data Source={endpoint}/{service};"
            : $"Data Source={endpoint};";

        var node = new DataSourceNode
        {
            DisplayName = display,
            Type = DataSourceType.Provider,
            Kind = "oracle-probe",
            Subtitle = "host-tcp",
            Description = string.IsNullOrWhiteSpace(service)
                ? "TCP port open. No Oracle service supplied in target."
                : "TCP port open and service '" + service + "' was supplied.",
            ConnectionString = connectionString
        };
        // Key reads the host, port and service properties to deduplicate nodes, so these entries
        // must stay in step with the values used in the endpoint.
        node.Properties["host"] = host;
        node.Properties["port"] = port.ToString();
        if (!string.IsNullOrWhiteSpace(service))
        {
            node.Properties["service"] = service;
        }
        node.Properties["mode"] = "tcp-sweep";
        return node;
    }

    /// <summary>
    /// Without a working Docker CLI, or when the listing fails, an empty list is returned and only
    /// the TCP sweep runs. The -a flag also lists stopped containers. Each container is inspected
    /// one at a time with its own 4 s limit.
    /// </summary>
    private static async Task<IReadOnlyList<DataSourceNode>> DiscoverContainerCandidatesAsync()
    {
        var results = new List<DataSourceNode>();
        var dockerPath = await FindDockerPathAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(dockerPath))
        {
            return results;
        }

        var (exit, output, _) = await RunProcessCapturedAsync(dockerPath, "ps -a --format \"{{.ID}}|{{.Names}}|{{.Image}}|{{.Ports}}\"", 3500).ConfigureAwait(false);
        if (exit != 0 || string.IsNullOrWhiteSpace(output))
        {
            return results;
        }

        // Only the ID field before the first '|' is used. The names, image and ports in the
        // listing are read again from the inspect output.
        var lines = output.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var line in lines)
        {
            var (exitInspect, inspectOutput, _) = await RunProcessCapturedAsync(dockerPath, "inspect " + EscapeArgument(line.Split('|')[0].Trim()), 4000).ConfigureAwait(false);
            if (exitInspect != 0 || string.IsNullOrWhiteSpace(inspectOutput))
            {
                continue;
            }

            if (!TryReadContainerMetadata(inspectOutput, out var metadata) || !IsOracleLikeContainer(metadata))
            {
                continue;
            }

            // The first detected service becomes the default in the display name, the connection
            // string and the "service" property. Any others are listed in the description only.
            var services = DetectContainerServicePorts(metadata).ToArray();
            // One node is made per distinct published host port, in ascending order. A container
            // with no 1521 or 1522 binding produces no node here.
            foreach (var port in metadata.HostPorts.Distinct().OrderBy(static value => value))
            {
                var display = services.Length == 0
                    ? $"{metadata.ContainerName}:{port}"
                    : $"{metadata.ContainerName}:{port}/{services[0]}";
                // Every container node points at IPv4 loopback with the published host port,
                // whatever address Docker bound it to.
                var connectionString = services.Length == 0
                    ? $"Data Source={IPAddress.Loopback}:{port};"
                    : $"Data Source={IPAddress.Loopback}:{port}/{services[0]};";
                var description = new StringBuilder();
                description.Append("Oracle-like container with a published listener port. ");
                description.Append("Discovery only; ");
                description.Append("credentials are not read.");
                if (services.Length > 1)
                {
                    description.Append($" Other candidate services: {string.Join(",", services.Skip(1))}.");
                }

                var node = new DataSourceNode
                {
                    DisplayName = display,
                    Type = DataSourceType.Provider,
                    Kind = "oracle-probe",
                    Subtitle = $"container {metadata.ContainerName} (discovery only)",
                    Description = description.ToString(),
                    ConnectionString = connectionString
                };
                node.Properties["host"] = IPAddress.Loopback.ToString();
                node.Properties["port"] = port.ToString();
                node.Properties["containerId"] = metadata.ContainerId;
                node.Properties["containerName"] = metadata.ContainerName;
                node.Properties["Image"] = metadata.Image;
                node.Properties["mode"] = "container";
                if (services.Length > 0)
                {
                    node.Properties["service"] = services[0];
                    node.Properties["services"] = string.Join(",", services);
                }

                results.Add(node);
            }
        }

        return results;
    }

    /// <summary>
    /// Expects the JSON array printed by docker inspect and reads only its first element. Missing
    /// properties become empty strings or empty lists instead of failing. Malformed JSON or an
    /// unexpected value kind is caught and returns false with metadata left as Empty.
    /// </summary>
    private static bool TryReadContainerMetadata(string inspectJson, out ContainerMetadata metadata)
    {
        metadata = ContainerMetadata.Empty;
        try
        {
            using var doc = JsonDocument.Parse(inspectJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
            {
                return false;
            }

            var first = doc.RootElement[0];
            var containerId = first.TryGetProperty("Id", out var idValue)
                ? idValue.GetString() ?? string.Empty
                : string.Empty;
            var name = first.TryGetProperty("Name", out var nameValue)
                ? (nameValue.GetString() ?? string.Empty).Trim().TrimStart('/')
                : string.Empty;
            var image = string.Empty;
            var envs = new List<string>();

            if (first.TryGetProperty("Config", out var config))
            {
                if (config.TryGetProperty("Image", out var imageValue))
                {
                    image = imageValue.GetString() ?? string.Empty;
                }

                if (config.TryGetProperty("Env", out var envValue) && envValue.ValueKind == JsonValueKind.Array)
                {
                    foreach (var envEntry in envValue.EnumerateArray())
                    {
                        var text = envEntry.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            envs.Add(text);
                        }
                    }
                }
            }

            var hostPorts = new List<int>();
            if (first.TryGetProperty("NetworkSettings", out var network) &&
                network.TryGetProperty("Ports", out var ports) &&
                ports.ValueKind == JsonValueKind.Object)
            {
                foreach (var portSet in ports.EnumerateObject())
                {
                    // Only the container ports 1521/tcp and 1522/tcp are collected. Every other
                    // exposed port is ignored, so HostPorts never describes other listeners.
                    if (!portSet.Name.Equals("1521/tcp", StringComparison.OrdinalIgnoreCase)
                        && !portSet.Name.Equals("1522/tcp", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A port that is exposed but not published has a non-array value here, such as
                    // null, and is skipped.
                    if (portSet.Value.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (var host in portSet.Value.EnumerateArray())
                    {
                        if (!host.TryGetProperty("HostPort", out var hp) ||
                            !int.TryParse(hp.GetString(), out var parsedPort))
                        {
                            continue;
                        }

                        hostPorts.Add(parsedPort);
                    }
                }
            }

            metadata = new ContainerMetadata(containerId, name, image, envs, hostPorts);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// HostPorts holds only bindings of container ports 1521 or 1522, so publishing either one
    /// counts as Oracle-like. Otherwise the image name, the container name or any ORACLE_
    /// environment variable decides.
    /// </summary>
    private static bool IsOracleLikeContainer(ContainerMetadata metadata)
    {
        if (metadata.HostPorts.Count > 0)
        {
            return true;
        }

        if (metadata.Image.Contains("oracle", StringComparison.OrdinalIgnoreCase) ||
            metadata.ContainerName.Contains("oracle", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return metadata.Env.Any(static env =>
            env.StartsWith("ORACLE_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Service names come in priority order: first environment values, then names implied by the
    /// image or container name, and the fixed fallback list only when both give nothing. For
    /// example ORACLE_SERVICE=PDB2 on a container named "oracle-free-dev" gives PDB2, FREEPDB1,
    /// FREE.
    /// </summary>
    private static IEnumerable<string> DetectContainerServicePorts(ContainerMetadata metadata)
    {
        var services = new List<string>();
        var env = metadata.Env
            .Select(static text =>
            {
                var idx = text.IndexOf('=');
                // An entry without '=', or one starting with '=', becomes a key with an empty
                // value. AddIfPresent then ignores it because the value is blank.
                return idx <= 0
                    ? new KeyValuePair<string, string>(text.Trim(), string.Empty)
                    : new KeyValuePair<string, string>(text[..idx].Trim(), text[(idx + 1)..].Trim());
            })
            .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.OrdinalIgnoreCase);

        AddIfPresent(services, env, "ORACLE_SERVICE");
        AddIfPresent(services, env, "SERVICE_NAME");
        AddIfPresent(services, env, "ORACLE_DB");
        AddIfPresent(services, env, "DB_ALIAS");

        var meta = metadata.Image + " " + metadata.ContainerName;
        if (meta.Contains("oracle-free", StringComparison.OrdinalIgnoreCase))
        {
            services.Add("FREEPDB1");
            services.Add("FREE");
        }

        if (meta.Contains("oracle-express", StringComparison.OrdinalIgnoreCase))
        {
            services.Add("XE");
            services.Add("XEPDB1");
        }

        if (meta.Contains("oracle-standard", StringComparison.OrdinalIgnoreCase))
        {
            services.Add("ORCLCDB");
            services.Add("ORCLPDB1");
        }

        if (services.Count == 0)
        {
            services.Add("FREEPDB1");
            services.Add("XE");
            services.Add("ORCLCDB");
            services.Add("XEPDB1");
        }

        // Distinct ignores case and keeps the first occurrence, so an environment value stays
        // ahead of the same name implied by the image.
        return services
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static void AddIfPresent(List<string> target, IReadOnlyDictionary<string, string> env, string key)
    {
        if (env.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            target.Add(value);
        }
    }

    private static string Key(DataSourceNode node)
    {
        node.Properties.TryGetValue("host", out var host);
        node.Properties.TryGetValue("port", out var port);
        node.Properties.TryGetValue("service", out var service);
        node.Properties.TryGetValue("containerName", out var name);
        return $"{host}:{port}:{service}:{name}";
    }

    /// <summary>
    /// Only values containing a space are quoted, with inner double quotes escaped by a backslash.
    /// Any other value is passed through as typed.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        if (!value.Contains(' '))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Returns exit code -1 whenever the process cannot start, times out or throws. Callers only
    /// need to check the exit code.
    /// </summary>
    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunProcessCapturedAsync(string filename, string args, int timeoutMs)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = filename,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        try
        {
            if (!process.Start())
            {
                return (-1, string.Empty, "Failed to start process.");
            }

            using var cts = new CancellationTokenSource(timeoutMs);
            // Both streams are read before waiting for exit. This way a child that fills one pipe
            // buffer cannot block while nothing drains it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // When the timeout fires, this wait throws OperationCanceledException. The catch then
            // kills the whole process tree.
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            return (process.ExitCode, stdout, stderr);
        }
        catch
        {
            try
            {
                // HasExited throws if the process never started, for example when the file is not
                // found, so the inner catch swallows that case too.
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch
            {
            }

            return (-1, string.Empty, "Process execution failed.");
        }
    }

    /// <summary>
    /// A full path that exists is accepted without running it. The bare "docker" name is resolved
    /// by the process start and must answer --version with exit code 0 within 2 s. The first
    /// candidate that passes wins.
    /// </summary>
    private static async Task<string?> FindDockerPathAsync()
    {
        foreach (var candidate in ProbableDockerPaths())
        {
            if (!string.Equals(candidate, "docker", StringComparison.OrdinalIgnoreCase) && File.Exists(candidate))
            {
                return candidate;
            }

            var (exit, _, _) = await RunProcessCapturedAsync(candidate, "--version", 2000).ConfigureAwait(false);
            if (exit == 0)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The PATH lookup comes first, followed by the standard Docker Desktop install folders. The
    /// local Add drops blank and case-insensitive duplicate entries while keeping insertion order.
    /// </summary>
    private static IEnumerable<string> ProbableDockerPaths()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<string>();

        void Add(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (seen.Add(value))
            {
                candidates.Add(value);
            }
        }

        Add("docker");
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "resources", "bin", "docker.exe"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "resources", "docker.exe"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "resources", "bin", "com.docker.cli.exe"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Docker", "Docker", "resources", "bin", "docker.exe"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Docker", "Docker", "resources", "bin", "com.docker.cli.exe"));
        return candidates;
    }

    /// <summary>
    /// Carries the parts of the docker inspect output that the detection and service heuristics
    /// need.
    /// </summary>
    private readonly record struct ContainerMetadata(
        string ContainerId,
        string ContainerName,
        string Image,
        IReadOnlyList<string> Env,
        IReadOnlyList<int> HostPorts)
    {
        /// <summary>
        /// Used as the out value when inspect output cannot be read, so callers never see null
        /// lists.
        /// </summary>
        public static ContainerMetadata Empty
            => new(string.Empty, string.Empty, string.Empty, Array.Empty<string>(), Array.Empty<int>());
    }
}
