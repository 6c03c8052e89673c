/*
 * Turns the data source tree and output target definitions into connection strings, endpoint probe
 * requests, status counts and catalog selections, and pulls host and port pairs out of connection
 * strings. ResolveConnectionString prefers a live tree node and falls back to a map from
 * BuildConnectionMap. MySQL and MariaDB strings pass through NormalizeMySqlConnectionString.
 * CollectEndpointChecks and CreateEndpointCheck build ConnectionProbeRequest items,
 * ApplyEndpointResults writes the outcomes back onto the nodes, and BuildStatusSummary counts
 * them. ParseEndpointFromConnection leans on the host helpers below it (ResolveHostName,
 * TrySplitHostPort, TryGetDefaultPort), and a few small helpers inspect the local machine and
 * clean text.
 */
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;

namespace DataSourceExplorer
{
    public sealed partial class MainViewModel
    {
        /// <summary>
        /// The map compares keys ignoring case, so ResolveConnectionString lookups still match when
        /// the type or name differs only in letter case.
        /// </summary>
        private Dictionary<string, string> BuildConnectionMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in RootNodes)
            {
                CollectConnectionEntries(root, map);
            }

            return map;
        }

        /// <summary>
        /// Returns null when item is null, the name is blank or no source yields a non-blank
        /// string. Lookup order is the live node first, then connMap by type text plus separator
        /// plus name, then by numeric type plus separator plus name, then by bare name. For type
        /// "MySQL" and name "Sales" it tries "MySQL"+sep+"Sales", then the enum's
        /// integer+sep+"Sales", then "Sales".
        /// </summary>
        private string? ResolveConnectionString(CatalogSelectionItem item, IReadOnlyDictionary<string, string>? connMap = null)
        {
            if (item == null)
            {
                return null;
            }

            var type = ParseDataSourceType(item.DataSourceType);
            // The trimmed name is used for the node search and for every map key below.
            var name = item.DataSourceName?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                return null;
            }

            var node = FindDataSourceNode(type, name);
            // A node only wins when it reports a connection and holds a non-blank string;
            // otherwise the map fallbacks run even if a node was found.
            if (node != null && node.HasConnection && !string.IsNullOrWhiteSpace(node.ConnectionString))
            {
                return NormalizeConnectionString(type, node.ConnectionString);
            }

            if (connMap != null)
            {
                // This key uses the item's raw DataSourceType text, not the parsed enum, so it
                // matches map entries written with that same text.
                if (connMap.TryGetValue(item.DataSourceType + KnownConstants.KeySeparator + name, out var byTypeName)
                    && !string.IsNullOrWhiteSpace(byTypeName))
                {
                    return NormalizeConnectionString(type, byTypeName);
                }

                // The integer form of the parsed enum covers map entries keyed by the numeric
                // type.
                if (connMap.TryGetValue($"{(int)type}{KnownConstants.KeySeparator}{name}", out var byTypeNumber)
                    && !string.IsNullOrWhiteSpace(byTypeNumber))
                {
                    return NormalizeConnectionString(type, byTypeNumber);
                }

                if (connMap.TryGetValue(name, out var byName) && !string.IsNullOrWhiteSpace(byName))
                {
                    return NormalizeConnectionString(type, byName);
                }
            }

            return null;
        }

        /// <summary>
        /// Blank or null input yields an empty string, not null. Only MariaDB and MySQL strings are
        /// rewritten; every other type is just trimmed.
        /// </summary>
        private static string NormalizeConnectionString(DataSourceType type, string? connectionString)
        {
            var trimmed = connectionString?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                return trimmed;
            }

            return type is DataSourceType.MariaDB or DataSourceType.MySQL
                ? NormalizeMySqlConnectionString(trimmed)
                : trimmed;
        }

        /// <summary>
        /// Parses with MySqlConnectionStringBuilder and cleans Server, Database and UserID through
        /// NormalizeHostValue. Each property is assigned only when cleaning changed it. The result
        /// is the builder's re-serialized string, so key spelling and order may differ from the
        /// input. Any parse failure returns the trimmed input as given.
        /// </summary>
        private static string NormalizeMySqlConnectionString(string connectionString)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder(connectionString);
                var server = NormalizeHostValue(builder.Server);
                if (!string.Equals(builder.Server, server, StringComparison.Ordinal))
                {
                    builder.Server = server;
                }

                var database = NormalizeHostValue(builder.Database);
                if (!string.Equals(builder.Database, database, StringComparison.Ordinal))
                {
                    builder.Database = database;
                }

                var userId = NormalizeHostValue(builder.UserID);
                if (!string.Equals(builder.UserID, userId, StringComparison.Ordinal))
                {
                    builder.UserID = userId;
                }

                return builder.ConnectionString.Trim();
            }
            catch
            {
                return connectionString.Trim();
            }
        }

        /// <summary>
        /// Strips trailing '=' characters, and whitespace before them, only when what remains is
        /// non-empty and holds no other '='. Otherwise the trimmed value is returned. "db01 ="
        /// becomes "db01"; "a=b=" and "==" stay unchanged; "db01" is returned as is.
        /// </summary>
        private static string NormalizeHostValue(string? value)
        {
            var trimmed = value?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                return trimmed;
            }

            // If TrimEnd removed nothing, the value had no trailing '=' and needs no change.
            var withoutEquals = trimmed.TrimEnd('=');
            if (withoutEquals.Length == trimmed.Length)
            {
                return trimmed;
            }

            withoutEquals = withoutEquals.TrimEnd();
            if (withoutEquals.Length == 0)
            {
                return trimmed;
            }

            // A remaining '=' suggests key=value text rather than a host, so the original is kept.
            if (withoutEquals.IndexOf('=') >= 0)
            {
                return trimmed;
            }

            return withoutEquals;
        }

        /// <summary>
        /// Walks every descendant of every root and keeps data sources that have a non-blank
        /// connection string. For network probe types, local endpoints are dropped and any stale
        /// status on them is cleared. Nodes checked under 30 seconds ago are also dropped. Other
        /// types are always included. Clearing status changes node state as a side effect of
        /// collecting.
        /// </summary>
        private IReadOnlyList<ConnectionProbeRequest> CollectEndpointChecks()
        {
            var result = new List<ConnectionProbeRequest>();
            foreach (var root in RootNodes)
            {
                foreach (var node in EnumerateDescendantNodes(root))
                {
                    if (node is not null && node.IsDataSource && node.HasConnection && !string.IsNullOrWhiteSpace(node.ConnectionString))
                    {
                        if (IsNetworkProbeType(node.Type))
                        {
                            if (IsLocalEndpoint(node.ConnectionString))
                            {
                                if (node.HasLocalEndpointStatus || node.HasLocalEndpointLastChecked)
                                {
                                    node.ClearLocalEndpointStatus();
                                }

                                continue;
                            }

                            // The 30-second throttle only applies to network probe types; other
                            // data source types are probed on every call.
                            if (node.LocalEndpointLastCheckedUtc is { } normalCheckedAt
                                && DateTimeOffset.UtcNow - normalCheckedAt < TimeSpan.FromSeconds(30))
                            {
                                continue;
                            }
                        }

                        result.Add(new ConnectionProbeRequest(
                            node,
                            node.Type,
                            node.ConnectionString,
                            IsNetworkTarget(node),
                            GetTargetHostName(node)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Single-node form of the same filter. It does not apply the 30-second throttle, so an
        /// explicit check of one node always probes it unless the node is local or ineligible.
        /// </summary>
        private static ConnectionProbeRequest? CreateEndpointCheck(DataSourceNodeViewModel node)
        {
            if (node == null || !node.IsDataSource || !node.HasConnection || string.IsNullOrWhiteSpace(node.ConnectionString))
            {
                return null;
            }

            if (IsNetworkProbeType(node.Type) && IsLocalEndpoint(node.ConnectionString))
            {
                if (node.HasLocalEndpointStatus || node.HasLocalEndpointLastChecked)
                {
                    node.ClearLocalEndpointStatus();
                }

                return null;
            }

            return new ConnectionProbeRequest(node, node.Type, node.ConnectionString, IsNetworkTarget(node), GetTargetHostName(node));
        }

        /// <summary>
        /// These five types are the only ones subject to local-endpoint skipping and the 30-second
        /// throttle.
        /// </summary>
        private static bool IsNetworkProbeType(DataSourceType type)
        {
            return type is DataSourceType.RestApi
                or DataSourceType.GraphQL
                or DataSourceType.OData
                or DataSourceType.Soap
                or DataSourceType.Grpc;
        }

        /// <summary>
        /// A blank string counts as local. The test is a substring search, so any occurrence of a
        /// loopback constant anywhere in the string marks it local. LocalHostIP is compared
        /// exactly; the other constants ignore case.
        /// </summary>
        private static bool IsLocalEndpoint(string? connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return true;
            }

            return connectionString.Contains(KnownConstants.LocalHost, StringComparison.OrdinalIgnoreCase)
                || connectionString.Contains(KnownConstants.LocalHostIP, StringComparison.Ordinal)
                || connectionString.Contains(KnownConstants.IPv6LP, StringComparison.OrdinalIgnoreCase)
                || connectionString.Contains(KnownConstants.IPv6Loopback, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// All results share one checkedAt timestamp, which also becomes lastCheckedAt. Property
        /// notifications are raised after every node is updated, so bindings to build availability,
        /// package install and status text re-read the final state.
        /// </summary>
        private void ApplyEndpointResults(IEnumerable<ConnectionTestResult> results, DateTimeOffset checkedAt)
        {
            foreach (var result in results)
            {
                result.Node.SetLocalEndpointStatus(result.Status, result.Detail, checkedAt);
            }

            lastCheckedAt = checkedAt;
            Raise(nameof(IsBuildActionAvailable));
            Raise(nameof(CanInstallTempPackage));
            Raise(nameof(LocalEndpointLastCheckedText));
            Raise(nameof(LocalEndpointRefreshScopeStatusText));
            Raise(nameof(LastConnectionSuccessText));
        }

        /// <summary>
        /// The scope is the data source root of SelectedNode when there is one; otherwise it is
        /// every root accepted by IsDiscoveryScopeRoot. Returns null when the scope is empty. Only
        /// data sources with a connection that IsNetworkTarget accepts are counted. Three such
        /// nodes, one whose status matches the online constant, one with a null status and one with
        /// unrecognized text, give online 1, unknown 2, total 3.
        /// </summary>
        private EndpointStatusSummary? BuildStatusSummary()
        {
            var scopeRoot = FindDataSourceRoot(SelectedNode);
            var roots = scopeRoot != null
                ? new[] { scopeRoot }
                : RootNodes.Where(IsDiscoveryScopeRoot).ToArray();
            if (roots.Length == 0)
            {
                return null;
            }

            // With no single root in scope, the label falls back to the localized all-data-sources
            // text.
            var label = scopeRoot?.DisplayName ?? Localize(KnownConstants.AllDataSourcesLabelKey);
            var online = 0;
            var offline = 0;
            var warning = 0;
            var error = 0;
            var unknown = 0;
            var total = 0;
            foreach (var root in roots)
            {
                foreach (var node in EnumerateDescendantNodes(root))
                {
                    if (node is not null && node.IsDataSource && node.HasConnection && IsNetworkTarget(node))
                    {
                        total++;
                        // Status is trimmed and lower-cased before comparison; null, empty or
                        // unmatched text falls into unknown.
                        var status = (node.LocalEndpointStatus ?? string.Empty).Trim().ToLowerInvariant();
                        if (status == KnownConstants.EndpointStatusOnline)
                        {
                            online++;
                        }
                        else if (status == KnownConstants.EndpointStatusOffline)
                        {
                            offline++;
                        }
                        else if (status == KnownConstants.EndpointStatusWarning)
                        {
                            warning++;
                        }
                        else if (status == KnownConstants.EndpointStatusError)
                        {
                            error++;
                        }
                        else
                        {
                            unknown++;
                        }
                    }
                }
            }

            // In the order the summary names them: reachable, local only (warning), blocked (error), offline, pending.
            return new EndpointStatusSummary(label, online, warning, error, offline, unknown, total);
        }

        /// <summary>
        /// A missing TargetKind property, or a value equal to Auto or Server ignoring case, counts
        /// as a network target. Any other kind value is excluded from summaries and from the probe
        /// request's network flag.
        /// </summary>
        private static bool IsNetworkTarget(DataSourceNodeViewModel node)
        {
            if (!node.Model.Properties.TryGetValue(KnownConstants.TargetKindProperty, out var kind))
            {
                return true;
            }

            if (string.Equals(kind, TargetKind.Auto.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(kind, TargetKind.Server.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields a host only when TargetKind is exactly Server, ignoring case, and a TargetHost
        /// property exists. Auto returns null even though IsNetworkTarget accepts it. The host is
        /// passed through NormalizeServerName.
        /// </summary>
        private static string? GetTargetHostName(DataSourceNodeViewModel node)
        {
            if (!node.Model.Properties.TryGetValue(KnownConstants.TargetKindProperty, out var kind))
            {
                return null;
            }

            if (!string.Equals(kind, TargetKind.Server.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!node.Model.Properties.TryGetValue(KnownConstants.TargetHostProperty, out var host))
            {
                return null;
            }

            return NormalizeServerName(host);
        }

        /// <summary>
        /// De-duplicate theo (DataSourceType, DataSourceName, TableKind, Schema, TableName).
        /// </summary>
        private List<CatalogSelectionItem> BuildCatalogSelection(OutputTargetDefinition target)
        {
            // Tuple keys compare Name, Kind, Schema and Table with ordinal case-sensitive
            // equality, so "Sales" and "sales" become separate items. Field names inside one key
            // merge ignoring case: fields "Id" and "ID" on the same table yield one field.
            var map = new Dictionary<(DataSourceType Type, string Name, string Kind, string Schema, string Table), HashSet<string>>();

            // Null object or mapping collections are treated as empty, so a target with none
            // yields an empty list.
            foreach (var obj in target.Objects ?? new ObservableCollection<OutputTargetObjectDefinition>())
            {
                foreach (var m in obj.Mappings ?? new ObservableCollection<OutputTargetFieldMapping>())
                {
                    if (string.IsNullOrWhiteSpace(m.DataSourceName))
                    {
                        continue;
                    }

                    // A mapping is used only when data source name, table and field are all
                    // non-blank.
                    if (string.IsNullOrWhiteSpace(m.SourceTableOrDocument)
                        || string.IsNullOrWhiteSpace(m.SourceFieldOrDocument))
                    {
                        continue;
                    }

                    // Unparseable type text still produces an item, grouped under
                    // DataSourceType.None.
                    if (!Enum.TryParse(m.DataSourceType, ignoreCase: true, out DataSourceType dsType))
                    {
                        dsType = DataSourceType.None;
                    }

                    // Blank table kind defaults to the DataTable name; schema is kept as given,
                    // with null turned into an empty string.
                    var kind = string.IsNullOrWhiteSpace(m.SourceTableKind)
                        ? nameof(DataSourceNodeKind.DataTable)
                        : m.SourceTableKind;
                    var schema = m.SourceSchema ?? string.Empty;
                    // The table name is passed through StripOwnerPrefix using the raw kind and
                    // schema, before the kind default above is applied.
                    var table = StripOwnerPrefix(m.SourceTableKind, m.SourceSchema, m.SourceTableOrDocument);

                    var key = (dsType, m.DataSourceName, kind, schema, table);

                    if (!map.TryGetValue(key, out var fields))
                    {
                        fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        map[key] = fields;
                    }

                    fields.Add(m.SourceFieldOrDocument);
                }
            }

            return map
                .Select(kvp => new CatalogSelectionItem
                {
                    DataSourceType = kvp.Key.Type.ToString(),
                    DataSourceName = kvp.Key.Name,
                    TableKind = kvp.Key.Kind,
                    Schema = kvp.Key.Schema,
                    Name = kvp.Key.Table,
                    Fields = kvp.Value.ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Builds a composer over the current catalog entries and targets, refreshes its source
        /// statuses and shows it modally over the main window. Targets are replaced only when the
        /// dialog returns true. Any exception is logged and shown in an error message box.
        /// </summary>
        private void ConfigureOutputTargets()
        {
            try
            {
                var composer = new OutputTargetComposerViewModel(DataCatalogEntries, OutputTargets);
                composer.RefreshSourceStatuses(this);
                var window = new OutputTargetComposerWindow
                {
                    Owner = Application.Current.MainWindow,
                    DataContext = composer,
                    OwnerViewModel = this
                };
                // False or null from ShowDialog, which is cancel or close, leaves OutputTargets
                // untouched.
                if (window.ShowDialog() == true)
                {
                    // isApplyingOutputTargets stays set for the whole Clear and Add sequence, and
                    // the finally block resets it even if an Add throws.
                    isApplyingOutputTargets = true;
                    try
                    {
                        OutputTargets.Clear();
                        foreach (var target in composer.GetOutputTargetsSnapshot())
                        {
                            OutputTargets.Add(target);
                        }
                    }
                    finally
                    {
                        isApplyingOutputTargets = false;
                    }

                    // Saving, the change notification and the command refresh run after the flag
                    // is reset and the collection holds the full snapshot.
                    SaveOutputTargets();
                    Raise(KnownConstants.OutputTargetsChangedProperty);
                    if (GenerateDeployablesCommand is AsyncRelayCommand command)
                    {
                        command.RaiseCanExecuteChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(KnownConstants.ConfigureOutputTargetsFailed, ex, KnownConstants.ConfigureOutputTargetsContext);
                MessageBox.Show(ex.Message, LocalizationManager.Instance[KnownConstants.ConfigureOutputTargetsTitleKey], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// <paramref name="scopeTargetHost"/> không trống là tên server đang bấm Check — bỏ qua kết nối tham chiếu tới host khác.
        /// </summary>
        private static (string Host, int Port, string RemoteServer)? ParseEndpointFromConnection(
            DataSourceType type,
            string connectionString,
            string? scopeTargetHost)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            // URL-style keys are tried first, each parsed as an absolute URI; the first one that
            // resolves to a host with a positive port wins.
            string[] knownServerKeys =
            {
                "Address", "Addr", "Network Address"
            };
            foreach (var key in knownServerKeys)
            {
                var raw = GetConnectionSetting(connectionString, key);
                if (TryParseEndpointHost(
                    raw,
                    scopeTargetHost,
                    out var h,
                    out var p,
                    out var instanceServer))
                {
                    return (h, p, instanceServer);
                }
            }

            // Data Source is preferred and Server is the fallback. The port comes from the Port
            // key, then from a port embedded in the host text, then from the type's default port.
            string? host = GetConnectionSetting(connectionString, "Data Source");
            if (string.IsNullOrWhiteSpace(host))
            {
                host = GetConnectionSetting(connectionString, "Server");
            }
            string? portText = GetConnectionSetting(connectionString, "Port");
            // ResolveHostName returns non-null only for local names or a match with
            // scopeTargetHost, so other hosts skip this block and go to the regex. A Server value
            // of LocalServerAlias followed by ",1444", with no scope, resolves to LocalHost, finds
            // no Port key, and returns (LocalHost, 1444, LocalHost).
            var namedHost = ResolveHostName(host, scopeTargetHost);
            if (!string.IsNullOrWhiteSpace(namedHost))
            {
                if (int.TryParse(portText, out var namedPort))
                {
                    return (namedHost, namedPort, namedHost);
                }

                if (TryParsePort(host, out var inPort))
                {
                    return (namedHost, inPort, namedHost);
                }

                if (TryGetDefaultPort(type, out var headlessPort))
                {
                    return (namedHost, headlessPort, namedHost);
                }
            }

            // Fallback scans the whole string for the first host:port pair: a bracketed address, a
            // dotted IPv4, or a run of name characters, followed by up to five port digits. With a
            // scope, its escaped text is added as another host alternative, so a scope name with
            // characters outside that set can still match.
            var pattern = string.IsNullOrWhiteSpace(scopeTargetHost)
                ? @"(?<host>\[[^\]]+\]|(?:\d{1,3}\.){3}\d{1,3}|[a-zA-Z0-9_\-\.]+):(?<port>\d{1,5})"
                : @"(?<host>\[[^\]]+\]|(?:\d{1,3}\.){3}\d{1,3}|[a-zA-Z0-9_\-\.]+|"
                    + Regex.Escape(scopeTargetHost)
                  + @"):(?<port>\d{1,5})";

            var m = Regex.Match(connectionString, pattern);
            // Only the first regex match is examined; if its host does not resolve, no later pair
            // is tried and the method returns null.
            if (m.Success && int.TryParse(m.Groups["port"].Value, out var port))
            {
                var h = ResolveHostName(m.Groups["host"].Value, scopeTargetHost);
                if (!string.IsNullOrWhiteSpace(h))
                {
                    return (h, port, h);
                }
            }

            return null;
        }

        /// <summary>
        /// Splits on ';' and takes the key as the text before the first '='. The key is trimmed and
        /// compared ignoring case. Parts with no '=' or an empty key are skipped. The first
        /// matching part wins and its trimmed value is returned; null means the key is absent.
        /// </summary>
        private static string? GetConnectionSetting(string connectionString, string key)
        {
            foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = part.IndexOf('=');
                if (idx <= 0)
                {
                    continue;
                }

                var k = part.Substring(0, idx).Trim();
                if (!string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return part.Substring(idx + 1).Trim();
            }

            return null;
        }

        /// <summary>
        /// Outputs default to LocalHost and port 0 on every false return. For an absolute URI
        /// without an explicit port, uri.Port supplies the scheme's default, for example 80 for
        /// http, or -1 for schemes without one. The method then returns false because the port must
        /// be positive.
        /// </summary>
        private static bool TryParseEndpointHost(
            string? raw,
            string? scopeTargetHost,
            out string host,
            out int port,
            out string? serverNameForHealth)
        {
            host = KnownConstants.LocalHost;
            port = 0;
            serverNameForHealth = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                return false;
            }

            // uri.Host for IPv6 keeps its brackets; ResolveHostName removes them.
            var resolved = ResolveHostName(uri.Host, scopeTargetHost);
            if (string.IsNullOrWhiteSpace(resolved))
            {
                return false;
            }

            host = resolved;
            port = uri.Port;
            serverNameForHealth = resolved;
            return port > 0;
        }

        /// <summary>
        /// Brackets and any trailing port are stripped first. A local name maps to scopeTargetHost
        /// when one is given, or else to its normalized local form. A non-local host resolves only
        /// when it equals the scope ignoring case, and the scope's own spelling is returned: host
        /// "DB01:1433" with scope "db01" gives "db01". Without a scope, non-local hosts return
        /// null.
        /// </summary>
        private static string? ResolveHostName(string? host, string? scopeTargetHost)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }

            var h = host.Trim();
            if (h.StartsWith(KnownConstants.OpenBracket, StringComparison.Ordinal)
                && h.EndsWith(KnownConstants.CloseBracket, StringComparison.Ordinal))
            {
                // Removes the opening and closing bracket together.
                h = h.Substring(1, h.Length - 1 - 1);
            }

            if (TrySplitHostPort(h, out var tcpNorm, out _))
            {
                h = tcpNorm;
            }

            if (IsLocalHostName(h))
            {
                return string.IsNullOrWhiteSpace(scopeTargetHost) ? NormalizeLocalHostName(h) : scopeTargetHost;
            }

            if (!string.IsNullOrWhiteSpace(scopeTargetHost) && string.Equals(h, scopeTargetHost, StringComparison.OrdinalIgnoreCase))
            {
                return scopeTargetHost;
            }

            return null;
        }

        private static bool TryParsePort(string raw, out int port)
        {
            return TrySplitHostPort(raw, out _, out port);
        }

        /// <summary>Tách “[ipv6]:port”, “host,port” hoặc “host:port”.</summary>
        private static bool TrySplitHostPort(string raw, out string hostPart, out int port)
        {
            hostPart = raw.Trim();
            port = 0;
            if (string.IsNullOrWhiteSpace(hostPart))
            {
                return false;
            }

            // The bracketed form needs ']' then ':' then at least one character that parses as an
            // integer. A bracketed value without a port returns false, and hostPart keeps the
            // trimmed raw text.
            if (hostPart.StartsWith("[", StringComparison.Ordinal))
            {
                var close = hostPart.IndexOf(']');
                if (close > 0 && close + 2 < hostPart.Length && hostPart[close + 1] == ':')
                {
                    var start = close + 2;
                    if (int.TryParse(hostPart.Substring(start, hostPart.Length - start), out port))
                    {
                        hostPart = hostPart.Substring(1, close - 1);
                        return true;
                    }
                }

                return false;
            }

            // The comma form is tried before the colon form; "db01, 1433" yields "db01" and 1433,
            // since int.TryParse accepts the leading space.
            var lastComma = hostPart.LastIndexOf(',');
            if (lastComma > 0)
            {
                var start = lastComma + 1;
                if (int.TryParse(hostPart.Substring(start, hostPart.Length - start), out port))
                {
                    hostPart = hostPart.Substring(0, lastComma).Trim();
                    return true;
                }
            }

            // Splitting on ':' happens only when exactly one colon is present, so an unbracketed
            // IPv6 address such as "fe80::1" is never split.
            if (hostPart.Count(c => c == ':') == 1)
            {
                var lastColon = hostPart.LastIndexOf(':');
                if (lastColon > 0)
                {
                    var start = lastColon + 1;
                    if (int.TryParse(hostPart.Substring(start, hostPart.Length - start), out port))
                    {
                        hostPart = hostPart.Substring(0, lastColon).Trim();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Exact, case-insensitive match against the three local constants only; a name that merely
        /// contains one of them does not count.
        /// </summary>
        private static bool IsLocalHostName(string? host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            return string.Equals(host, KnownConstants.LocalHostIP, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, KnownConstants.LocalHost, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, KnownConstants.LocalServerAlias, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only LocalServerAlias is rewritten, to LocalHost; LocalHostIP and LocalHost are returned
        /// unchanged.
        /// </summary>
        private static string NormalizeLocalHostName(string host)
        {
            if (!string.Equals(host, KnownConstants.LocalServerAlias, StringComparison.OrdinalIgnoreCase))
            {
                return host;
            }

            return KnownConstants.LocalHost;
        }

        /// <summary>
        /// A local host expands to all three local spellings so a lookup can match any of them; any
        /// other host is returned alone.
        /// </summary>
        private static IEnumerable<string> GetHostAliases(string host)
        {
            if (!IsLocalHostName(host))
            {
                return new[] { host };
            }

            return new[] { KnownConstants.LocalHost, KnownConstants.LocalHostIP, KnownConstants.LocalServerAlias };
        }

        /// <summary>
        /// Unlisted types yield 0 and false, so ParseEndpointFromConnection cannot use a default
        /// port for them.
        /// </summary>
        private static bool TryGetDefaultPort(DataSourceType type, out int port)
        {
            var p = type switch
            {
                DataSourceType.SQLServer => 1433,
                DataSourceType.MariaDB or DataSourceType.MySQL => 3306,
                DataSourceType.MongoDB => 27017,
                DataSourceType.Redis => 6379,
                DataSourceType.Elasticsearch => 9200,
                DataSourceType.OpenSearch => 9200,
                DataSourceType.Neo4j => 7687,
                DataSourceType.CouchDB => 5984,
                DataSourceType.ArangoDB => 8529,
                DataSourceType.InfluxDB => 8086,
                DataSourceType.Cassandra => 9042,
                DataSourceType.Couchbase => 8091,
                DataSourceType.DynamoDB => 8000,
                DataSourceType.CosmosDB => 8081,
                DataSourceType.ClickHouse => 9000,
                DataSourceType.Hive => 10000,
                DataSourceType.SparkSql => 10000,
                _ => 0
            };
            port = p;
            return p > 0;
        }

        /// <summary>
        /// Matches active TCP listeners on this machine by port alone, on any address.
        /// IsLoopbackOnly is true only when every matching listener address is loopback, so a
        /// wildcard listener makes it false.
        /// </summary>
        private static EndpointInspection GetLocalListenerStatus(int port)
        {
            try
            {
                var listeners = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpListeners()
                    .Where(ep => ep.Port == port)
                    .Select(ep => ep.Address)
                    .ToList();

                if (listeners.Count == 0)
                {
                    return new EndpointInspection(
                        InspectionSucceeded: true,
                        IsListening: false,
                        IsLoopbackOnly: false);
                }

                var loopbackOnly = listeners.All(a => IPAddress.IsLoopback(a));
                return new EndpointInspection(
                    InspectionSucceeded: true,
                    IsListening: true,
                    IsLoopbackOnly: loopbackOnly);
            }
            catch
            {
                // If enumerating listeners fails, InspectionSucceeded is false, so callers can tell
                // "unknown" from "not listening".
                return new EndpointInspection(
                    InspectionSucceeded: false,
                    IsListening: false,
                    IsLoopbackOnly: false);
            }
        }

        /// <summary>
        /// True for the three local names, for the machine name and for the DNS host name of this
        /// machine, all ignoring case. The DNS lookup runs on each call that gets that far and
        /// blocks; any lookup failure is swallowed and leads to false.
        /// </summary>
        private static bool IsLocalMachineHost(string? host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            var normalized = NormalizeLocalHostName(host);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (IsLocalHostName(normalized))
            {
                return true;
            }

            if (string.Equals(normalized, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                var dnsHostName = Dns.GetHostEntry(Environment.MachineName).HostName;
                if (!string.IsNullOrWhiteSpace(dnsHostName) && string.Equals(normalized, dnsHostName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Null becomes an empty string, and every occurrence of KnownConstants.Marker is removed.
        /// </summary>
        private static string RemoveMarkers(string? text)
        {
            return (text ?? string.Empty).Replace(KnownConstants.Marker, string.Empty);
        }

        /// <summary>
        /// Returns the trimmed first line of the first argument whose first non-empty line is not
        /// whitespace, or an empty string. Empty lines are dropped, but a whitespace-only first
        /// line makes the whole argument be skipped. For (null, "  \nabc", "x") the result is "x",
        /// not "abc".
        /// </summary>
        private static string FirstNonEmptyValue(params string?[] texts)
        {
            foreach (var text in texts)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var part = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(part))
                {
                    return part.Trim();
                }
            }

            return string.Empty;
        }
    }
}
