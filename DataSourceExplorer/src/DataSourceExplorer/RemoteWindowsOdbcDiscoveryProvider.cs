/*
 * Lists the data sources configured on a remote Windows machine by reading its registry over the
 * network, and returns them as a tree of DataSourceNode objects. DiscoverAsync reduces the request
 * target to a host name. EnumerateEntries then reads the local-machine hive and every accepted
 * per-user hive, each in both the 64-bit and 32-bit registry views. EnumerateRegistryOdbcSources
 * turns each value under the opened key into one node, and the keyword and extension predicates
 * decide that node's subtitle, description, connection string and inferred type. Registry failures
 * are swallowed, so discovery returns whatever could be read, which may be nothing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DataSourceExplorer;

/// <summary>
/// The class has no fields, so separate discoveries share no state.
/// </summary>
public sealed class RemoteWindowsOdbcDiscoveryProvider : IDataSourceDiscoveryProvider
{
    public string Name => Localization.ResourceStrings.lG();

    /// <summary>
    /// DiscoverAsync does not check Kind itself, so this test is the only place that restricts the
    /// provider to WindowsServer targets.
    /// </summary>
    public bool CanHandle(DiscoveryRequest request)
    {
        return request.Kind == TargetKind.WindowsServer;
    }

    /// <summary>
    /// All registry work runs synchronously on the calling thread before the completed task is
    /// returned, so an unreachable host blocks the caller for as long as the remote registry calls
    /// take. The result is an empty list when no host or no source is found, and otherwise a list
    /// holding exactly one root node whose children are the sources.
    /// </summary>
    public Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        var host = NormalizeHost(request.Target);
        // NormalizeHost returns an empty string for a null or whitespace target; in that case no
        // registry access is attempted.
        if (string.IsNullOrWhiteSpace(host))
        {
            return Task.FromResult<IReadOnlyList<DataSourceNode>>(Array.Empty<DataSourceNode>());
        }

        // ToList runs the lazy grouping and sorting once, so the count check below sees the final
        // de-duplicated list.
        var children = EnumerateEntries(host).ToList();
        if (children.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<DataSourceNode>>(Array.Empty<DataSourceNode>());
        }

        var root = new DataSourceNode
        {
            DisplayName = Localization.ResourceStrings.lg(),
            Type = DataSourceType.ODBC,
            Kind = Localization.ResourceStrings.aC(),
            Subtitle = Localization.ResourceStrings.lH() + host,
            Description = Localization.ResourceStrings.lh()
        };
        root.Properties[Localization.ResourceStrings.t()] = Localization.ResourceStrings.n();
        // The children keep the order EnumerateEntries produced: by display name, then by
        // subtitle, both case-insensitive.
        root.Children.AddRange(children);

        return Task.FromResult<IReadOnlyList<DataSourceNode>>([root]);
    }

    /// <summary>
    /// The four readers run in a set order, and GroupBy with First keeps the node added earliest
    /// for each key. Because the key includes the registry view, a source seen in both the 64-bit
    /// and 32-bit views stays as two nodes. Only nodes that match on host, hive label, view and
    /// name collapse.
    /// </summary>
    private static IEnumerable<DataSourceNode> EnumerateEntries(string host)
    {
        var entries = new List<DataSourceNode>();
        TryAddFromMachineOdbcRegistry(host, RegistryView.Registry64, entries);
        TryAddFromMachineOdbcRegistry(host, RegistryView.Registry32, entries);
        TryAddFromAllUsersOdbcRegistry(host, RegistryView.Registry64, entries);
        TryAddFromAllUsersOdbcRegistry(host, RegistryView.Registry32, entries);
        return entries
            .GroupBy(entry => BuildGroupKey(entry), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Subtitle, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any exception is swallowed, whether from an unreachable host, refused remote registry access
    /// or a read failing mid-way. This view then contributes nothing, or only the entries added
    /// before the failure.
    /// </summary>
    private static void TryAddFromMachineOdbcRegistry(string host, RegistryView view, ICollection<DataSourceNode> target)
    {
        try
        {
            using var remoteBase = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, host, view);
            using var odbcRoot = remoteBase.OpenSubKey(Localization.ResourceStrings.kw());
            if (odbcRoot is null)
            {
                return;
            }

            // The iterator is lazy and reads through remoteBase and odbcRoot. It must therefore be
            // fully consumed here, inside the using scope, before those keys are disposed.
            foreach (var entry in EnumerateRegistryOdbcSources(host, view, Localization.ResourceStrings.jl(), remoteBase, Localization.ResourceStrings.lI(), odbcRoot))
            {
                target.Add(entry);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only hives currently loaded on the remote machine appear under HKEY_USERS, so users whose
    /// profiles are not loaded contribute nothing.
    /// </summary>
    private static void TryAddFromAllUsersOdbcRegistry(string host, RegistryView view, ICollection<DataSourceNode> target)
    {
        try
        {
            using var remoteUsers = RegistryKey.OpenRemoteBaseKey(RegistryHive.Users, host, view);
            // Subkey names rejected by IsConcreteUserHiveKey are never opened.
            foreach (var userHiveKeyName in remoteUsers.GetSubKeyNames().Where(IsConcreteUserHiveKey))
            {
                // A user hive that cannot be read (for example, access denied) is skipped, so
                // the other users' sources are still listed.
                try
                {
                    // This path, relative to HKEY_USERS, is later joined with each source name to
                    // open that source's definition key.
                    var odbcInitPath = userHiveKeyName + Localization.ResourceStrings.li();
                    using var odbcInit = remoteUsers.OpenSubKey(odbcInitPath + Localization.ResourceStrings.lJ());
                    if (odbcInit is null)
                    {
                        continue;
                    }

                    // The hive label includes the user hive key name. This keeps sources from
                    // different users distinct in the group key and shows the user in the
                    // subtitle.
                    foreach (var entry in EnumerateRegistryOdbcSources(host, view, Localization.ResourceStrings.lj() + userHiveKeyName, remoteUsers, odbcInitPath, odbcInit))
                    {
                        target.Add(entry);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Yields one node per value name under sourceRoot, taking the value's data as the driver name.
    /// Per-source settings come from the key found by joining sourceParentPath, a separator and the
    /// source name under sourceBase. Nothing is read until the caller enumerates, and exceptions
    /// surface in that caller.
    /// </summary>
    private static IEnumerable<DataSourceNode> EnumerateRegistryOdbcSources(
        string host,
        RegistryView view,
        string hiveLabel,
        RegistryKey sourceBase,
        string sourceParentPath,
        RegistryKey sourceRoot)
    {
        foreach (var sourceName in sourceRoot.GetValueNames())
        {
            // Missing data gives an empty driver name, and non-string data is converted with
            // ToString.
            var driverName = sourceRoot.GetValue(sourceName)?.ToString() ?? string.Empty;
            // If the definition key is absent, sourceDefinition is null and data file, server and
            // database all stay empty. The key is disposed when the loop iteration ends, after the
            // node has been yielded.
            using var sourceDefinition = sourceBase.OpenSubKey(sourceParentPath + Localization.ResourceStrings.lo() + sourceName);
            // The three value names are tried in order, but ?? skips only missing values. A value
            // that exists with empty data stops the fallback and leaves dataFile empty.
            var dataFile = sourceDefinition?.GetValue(Localization.ResourceStrings.kx())?.ToString()
                ?? sourceDefinition?.GetValue(Localization.ResourceStrings.kY())?.ToString()
                ?? sourceDefinition?.GetValue(Localization.ResourceStrings.Ct())?.ToString()
                ?? string.Empty;
            var server = sourceDefinition?.GetValue(Localization.ResourceStrings.ky())?.ToString() ?? string.Empty;
            var database = sourceDefinition?.GetValue(Localization.ResourceStrings.vs())?.ToString() ?? string.Empty;

            // isKnownDriver controls the driver path lookup, the subtitle marker and the
            // connection string ending. isOdbcSource is a broader test that selects the path-based
            // description and connection string.
            var isKnownDriver = IsKnownOdbcDriverName(driverName) || IsMdbOrAccdb(dataFile);
            var isOdbcSource = IsOdbcDriverKeyword(driverName)
                || HasOdbcFileExtension(dataFile)
                || HasOdbcFileExtension(database)
                || (!string.IsNullOrWhiteSpace(server) && HasOdbcFileExtension(server));

            // The driver path is derived from the data file, not the driver name. File.Exists runs
            // on this machine against the rewritten path, so it is true only if that path is
            // reachable from here; it returns false rather than throwing on access errors.
            var driverPath = isKnownDriver ? GetRemoteDriverPath(host, dataFile) : null;
            var driverExists = !string.IsNullOrWhiteSpace(driverPath) && File.Exists(driverPath);
            var node = new DataSourceNode
            {
                DisplayName = sourceName,
                Type = InferOdbcType(driverName),
                Kind = Localization.ResourceStrings.Jm()
            };
            // The view is concatenated as its enum name, such as Registry64. Both branches share
            // the same prefix; only a known driver whose derived file exists gets the extra
            // marker.
            node.Subtitle = isKnownDriver
                ? hiveLabel + Localization.ResourceStrings.dB() + view + Localization.ResourceStrings.De() + (driverExists ? Localization.ResourceStrings.vT() : string.Empty)
                : hiveLabel + Localization.ResourceStrings.dB() + view + Localization.ResourceStrings.De();
            node.Description = BuildDescription(host, driverName, dataFile, server, database, isOdbcSource, isKnownDriver, driverExists);
            node.ConnectionString = BuildConnectionString(sourceName, host, driverName, dataFile, server, database, isOdbcSource, isKnownDriver);
            node.Properties[Localization.ResourceStrings.LC()] = driverName;
            node.Properties[Localization.ResourceStrings.Lc()] = hiveLabel;
            node.Properties[Localization.ResourceStrings.LD()] = view.ToString();
            node.Properties[Localization.ResourceStrings.KJ()] = Localization.ResourceStrings.vt();
            node.Properties[Localization.ResourceStrings.lS()] = host;
            // The data file is stored both as read and in the form rewritten for this host.
            if (!string.IsNullOrWhiteSpace(dataFile))
            {
                node.Properties[Localization.ResourceStrings.vU()] = dataFile;
                var remoteDataFile = BuildRemoteDriverPath(host, dataFile);
                if (!string.IsNullOrWhiteSpace(remoteDataFile))
                {
                    node.Properties[Localization.ResourceStrings.kY()] = remoteDataFile;
                }
            }

            // A driver path exists only when the data file has one of the two extensions
            // GetRemoteDriverPath maps.
            if (!string.IsNullOrWhiteSpace(driverPath))
            {
                node.Properties[Localization.ResourceStrings.vu()] = driverPath;
            }

            yield return node;
        }
    }

    /// <summary>
    /// Picks one of four description shapes in priority order: path-based when isOdbcSource is set,
    /// then data file, then server, then driver name alone. For example, a source with no data
    /// file, server db01 and no recognised keyword or extension gets the server form.
    /// </summary>
    private static string BuildDescription(string host, string driverName, string dataFile, string server, string database, bool isOdbcSource, bool isKnownDriver, bool driverExists)
    {
        if (isOdbcSource)
        {
            // The path source is preferred in the order data file, database, server. If all three
            // are blank, BuildRemoteDriverPath returns null and the alternative location text is
            // used.
            var pathSource = !string.IsNullOrWhiteSpace(dataFile) ? dataFile : !string.IsNullOrWhiteSpace(database) ? database : server;
            var remotePath = BuildRemoteDriverPath(host, pathSource);
            var location = string.IsNullOrWhiteSpace(remotePath)
                ? Localization.ResourceStrings.lk()
                : Localization.ResourceStrings.lK() + remotePath + Localization.ResourceStrings.dC();
            // The status text appears only when a known driver's derived file was found.
            var status = isKnownDriver & driverExists ? Localization.ResourceStrings.lL() : string.Empty;
            return Localization.ResourceStrings.ll() + driverName + Localization.ResourceStrings.lM() + location + status;
        }

        if (!string.IsNullOrWhiteSpace(dataFile))
        {
            return Localization.ResourceStrings.ll() + driverName + Localization.ResourceStrings.lm() + dataFile + Localization.ResourceStrings.dC();
        }

        if (!string.IsNullOrWhiteSpace(server))
        {
            return Localization.ResourceStrings.ll() + driverName + Localization.ResourceStrings.lN() + server + Localization.ResourceStrings.dC();
        }

        return Localization.ResourceStrings.ll() + driverName + Localization.ResourceStrings.dC();
    }

    /// <summary>
    /// Builds either a driver-plus-path string with one of two endings, or a fallback from the
    /// source name alone. The fallback is used when isOdbcSource is false or when no path can be
    /// built from the chosen value.
    /// </summary>
    private static string BuildConnectionString(string sourceName, string host, string driverName, string dataFile, string server, string database, bool isOdbcSource, bool isKnownDriver)
    {
        if (isOdbcSource)
        {
            // Drivers matched by IsDsnSpecificDriver take their path from the data file, or from
            // the server value when there is no data file. Database is not consulted here, unlike
            // in BuildDescription.
            if (IsDsnSpecificDriver(driverName))
            {
                var pathSource = !string.IsNullOrWhiteSpace(dataFile) ? dataFile : server;
                var remoteDbPath = BuildRemoteDriverPath(host, pathSource);
                if (!string.IsNullOrWhiteSpace(remoteDbPath))
                {
                    return Localization.ResourceStrings.La() + EscapeForConnectionString(driverName) + Localization.ResourceStrings.LB() + remoteDbPath + Localization.ResourceStrings.JX();
                }
            }
            else
            {
                // Other drivers use only the data file, and isKnownDriver picks the ending.
                var remoteDbPath = BuildRemoteDriverPath(host, dataFile);
                if (!string.IsNullOrWhiteSpace(remoteDbPath))
                {
                    if (isKnownDriver)
                    {
                        return Localization.ResourceStrings.La() + EscapeForConnectionString(driverName) +
                               Localization.ResourceStrings.LB() + remoteDbPath + Localization.ResourceStrings.Lb();
                    }
                    return Localization.ResourceStrings.La() + EscapeForConnectionString(driverName) +
                           Localization.ResourceStrings.LB() + remoteDbPath + Localization.ResourceStrings.JX();
                }
            }
        }

        return Localization.ResourceStrings.LA() + sourceName + Localization.ResourceStrings.JX();
    }

    /// <summary>
    /// Trims the value and wraps it in the delimiter pair unless it already starts and ends with
    /// them, so repeated calls do not double-wrap. Null becomes the delimiters around empty text.
    /// </summary>
    private static string EscapeForConnectionString(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.StartsWith(Localization.ResourceStrings.Kp(), StringComparison.Ordinal) && text.EndsWith(Localization.ResourceStrings.HI(), StringComparison.Ordinal))
        {
            return text;
        }

        return Localization.ResourceStrings.Kp() + text + Localization.ResourceStrings.HI();
    }

    /// <summary>
    /// Returns null for null or blank input. Text that already starts with the prefix this method
    /// prepends is returned as is, so the method's own output passes through unchanged.
    /// Pattern-matching text is rewritten under the host; any other text, such as a relative path,
    /// is returned trimmed but otherwise untouched.
    /// </summary>
    private static string? BuildRemoteDriverPath(string host, string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text.StartsWith(Localization.ResourceStrings.ln(), StringComparison.Ordinal))
        {
            return text;
        }

        // If text such as d:\data\a.mdb matches, the drive letter becomes D and the rest becomes
        // data\a.mdb once leading backslashes are trimmed. Both are then joined after the prefix,
        // the host and two separators.
        if (Regex.IsMatch(text, Localization.ResourceStrings.lO()))
        {
            var driveLetter = char.ToUpperInvariant(text[0]);
            var rest = text[2..].TrimStart('\\');
            return Localization.ResourceStrings.ln() + host + Localization.ResourceStrings.lo() + driveLetter + Localization.ResourceStrings.lP() + rest;
        }

        return text;
    }

    /// <summary>
    /// The caller passes the data file here. The result is a path only when the extension equals
    /// one of two values, each replaced by its own counterpart; any other extension, or none, gives
    /// null.
    /// </summary>
    private static string? GetRemoteDriverPath(string host, string? keyName)
    {
        var driverPath = BuildRemoteDriverPath(host, keyName);
        if (string.IsNullOrWhiteSpace(driverPath))
        {
            return null;
        }

        var extension = Path.GetExtension(driverPath);
        if (extension.Equals(Localization.ResourceStrings.Kv(), StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(driverPath, Localization.ResourceStrings.lp());
        }
        if (extension.Equals(Localization.ResourceStrings.KV(), StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(driverPath, Localization.ResourceStrings.lQ());
        }

        return null;
    }

    /// <summary>
    /// Blank names are rejected; otherwise an exact case-insensitive name match or either pattern
    /// is accepted.
    /// </summary>
    private static bool IsConcreteUserHiveKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Equals(Localization.ResourceStrings.lq(), StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(value, Localization.ResourceStrings.lR(), RegexOptions.IgnoreCase)
            || Regex.IsMatch(value, Localization.ResourceStrings.lr(), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Applies three reductions in order: an enclosing-marker form, a trailing slash part, and a
    /// numeric port suffix. In the marker form, the method drops the first character and everything
    /// from the last marker onward, but only when that marker lies beyond index 1.
    /// </summary>
    private static string NormalizeHost(string? target)
    {
        var value = target?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (value.StartsWith(Localization.ResourceStrings.DF(), StringComparison.Ordinal) && value.Contains(Localization.ResourceStrings.LL(), StringComparison.Ordinal))
        {
            var slashIndex = value.LastIndexOf(Localization.ResourceStrings.LL(), StringComparison.Ordinal);
            if (slashIndex > 1)
            {
                return value[1..slashIndex].Trim();
            }
        }

        // For example, host/db becomes host. Only the part before the last slash is kept, so a/b/c
        // becomes a/b; a leading slash at index 0 leaves the value whole.
        var lastSlash = value.LastIndexOf('/');
        if (lastSlash > 0)
        {
            value = value[..lastSlash].Trim();
        }

        // Requiring exactly one colon leaves values with several colons uncut. The suffix must
        // parse with int.TryParse, so server:1433 becomes server, while host: or host:abc stays
        // unchanged.
        if (value.Count(c => c == ':') == 1)
        {
            var separator = value.LastIndexOf(':');
            if (separator > 0 && int.TryParse(value[(separator + 1)..], out _))
            {
                return value[..separator].Trim();
            }
        }

        return value;
    }

    /// <summary>
    /// Each keyword predicate lowercases the input with the invariant culture and runs an ordinal
    /// substring test. A keyword therefore matches anywhere in the name, and a keyword containing
    /// uppercase letters can never match.
    /// </summary>
    private static bool IsKnownOdbcDriverName(string? value)
    {
        var lower = (value ?? string.Empty).ToLowerInvariant();
        return lower.Contains(Localization.ResourceStrings.KQ())
            || lower.Contains(Localization.ResourceStrings.Kq())
            || lower.Contains(Localization.ResourceStrings.KR())
            || lower.Contains(Localization.ResourceStrings.Kr());
    }

    /// <summary>
    /// Used only through IsOdbcDriverKeyword.
    /// </summary>
    private static bool IsOdbcDriverName(string? value)
    {
        var lower = (value ?? string.Empty).ToLowerInvariant();
        return lower.Contains(Localization.ResourceStrings.cU())
            || lower.Contains(Localization.ResourceStrings.KS())
            || lower.Contains(Localization.ResourceStrings.Ks())
            || lower.Contains(Localization.ResourceStrings.KT())
            || lower.Contains(Localization.ResourceStrings.Kt());
    }

    /// <summary>
    /// Besides classification, this choice decides where BuildConnectionString takes its path from.
    /// </summary>
    private static bool IsDsnSpecificDriver(string? value)
    {
        var lower = (value ?? string.Empty).ToLowerInvariant();
        return lower.Contains(Localization.ResourceStrings.KU()) || lower.Contains(Localization.ResourceStrings.Ku());
    }

    /// <summary>
    /// True when any of the three keyword sets matches, which is broader than the isKnownDriver
    /// test.
    /// </summary>
    private static bool IsOdbcDriverKeyword(string value)
    {
        return IsKnownOdbcDriverName(value) || IsOdbcDriverName(value) || IsDsnSpecificDriver(value);
    }

    /// <summary>
    /// Path.GetExtension includes the leading dot and returns empty when there is none; the
    /// comparisons ignore case. This set feeds isKnownDriver directly and isOdbcSource through
    /// HasOdbcFileExtension.
    /// </summary>
    private static bool IsMdbOrAccdb(string? value)
    {
        var ext = Path.GetExtension(value ?? string.Empty);
        return ext.Equals(Localization.ResourceStrings.KV(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.Kv(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.KW(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.Kw(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDb2OrDbf(string? value)
    {
        var ext = Path.GetExtension(value ?? string.Empty);
        return ext.Equals(Localization.ResourceStrings.hp(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.KX(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.Kx(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.KY(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTeradataOrCubrid(string? value)
    {
        var ext = Path.GetExtension(value ?? string.Empty);
        return ext.Equals(Localization.ResourceStrings.Ky(), StringComparison.OrdinalIgnoreCase)
            || ext.Equals(Localization.ResourceStrings.KZ(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Combines the three extension sets used by the isOdbcSource test on data file, database and
    /// server values.
    /// </summary>
    private static bool HasOdbcFileExtension(string? value)
    {
        return IsMdbOrAccdb(value) || IsDb2OrDbf(value) || IsTeradataOrCubrid(value);
    }

    /// <summary>
    /// A missing property adds nothing to the key. The caller compares keys case-insensitively, so
    /// names that differ only in letter case collapse into one node.
    /// </summary>
    private static string BuildGroupKey(DataSourceNode node)
    {
        node.Properties.TryGetValue(Localization.ResourceStrings.lS(), out var host);
        node.Properties.TryGetValue(Localization.ResourceStrings.Lc(), out var hiveLabel);
        node.Properties.TryGetValue(Localization.ResourceStrings.LD(), out var view);
        return host + Localization.ResourceStrings.hV() + hiveLabel + Localization.ResourceStrings.hV() + view + Localization.ResourceStrings.hV() + node.DisplayName;
    }

    /// <summary>
    /// The first matching check wins, so order matters. A driver name containing keywords from two
    /// checks gets the earlier type; for example, a match for both the SqlServer and Azure checks
    /// yields SqlServer.
    /// </summary>
    private static DataSourceType InferOdbcType(string? driverName)
    {
        var lower = (driverName ?? string.Empty).ToLowerInvariant();
        if (lower.Contains(Localization.ResourceStrings.Bm()) || lower.Contains(Localization.ResourceStrings.Kz()) || lower.Contains(Localization.ResourceStrings.kA()))
        {
            return DataSourceType.SqlServer;
        }

        if (lower.Contains(Localization.ResourceStrings.BM()))
        {
            return DataSourceType.Oracle;
        }

        if (lower.Contains(Localization.ResourceStrings.BK()))
        {
            return DataSourceType.DB2;
        }

        if (lower.Contains(Localization.ResourceStrings.Bk()))
        {
            return DataSourceType.MySql;
        }

        if (lower.Contains(Localization.ResourceStrings.BL()) || lower.Contains(Localization.ResourceStrings.Bl()))
        {
            return DataSourceType.PostgreSql;
        }

        if (lower.Contains(Localization.ResourceStrings.Bp()))
        {
            return DataSourceType.Sqlite;
        }

        if (lower.Contains(Localization.ResourceStrings.BQ()))
        {
            return DataSourceType.SAPHANA;
        }

        if (lower.Contains(Localization.ResourceStrings.Bq()))
        {
            return DataSourceType.Teradata;
        }

        if (lower.Contains(Localization.ResourceStrings.Br()))
        {
            return DataSourceType.Firebird;
        }

        if (lower.Contains(Localization.ResourceStrings.Bx()))
        {
            return DataSourceType.MariaDB;
        }

        if (lower.Contains(Localization.ResourceStrings.ka()))
        {
            return DataSourceType.MongoDB;
        }

        if (lower.Contains(Localization.ResourceStrings.bd()))
        {
            return DataSourceType.Cassandra;
        }

        // Any one of four keywords selects Azure, but only if none of the checks above matched
        // first.
        if (lower.Contains(Localization.ResourceStrings.bS()) || lower.Contains(Localization.ResourceStrings.bT()) || lower.Contains(Localization.ResourceStrings.bs()) || lower.Contains(Localization.ResourceStrings.kB()))
        {
            return DataSourceType.Azure;
        }

        if (lower.Contains(Localization.ResourceStrings.Bo()))
        {
            return DataSourceType.Snowflake;
        }

        if (lower.Contains(Localization.ResourceStrings.Bs()))
        {
            return DataSourceType.InformixOne;
        }

        if (lower.Contains(Localization.ResourceStrings.BT()))
        {
            return DataSourceType.InformixThree;
        }

        if (lower.Contains(Localization.ResourceStrings.Bt()))
        {
            return DataSourceType.MemSQL;
        }

        if (lower.Contains(Localization.ResourceStrings.BU()))
        {
            return DataSourceType.ESERIES;
        }

        if (lower.Contains(Localization.ResourceStrings.BV()) || lower.Contains(Localization.ResourceStrings.Bv()))
        {
            return DataSourceType.minisql;
        }

        if (lower.Contains(Localization.ResourceStrings.BW()) || lower.Contains(Localization.ResourceStrings.Bw()) || lower.Contains(Localization.ResourceStrings.BX()))
        {
            return DataSourceType.mssql;
        }

        if (lower.Contains(Localization.ResourceStrings.By()) || lower.Contains(Localization.ResourceStrings.BZ()))
        {
            return DataSourceType.reddb;
        }

        if (lower.Contains(Localization.ResourceStrings.Bz()))
        {
            return DataSourceType.SAPHANA_2;
        }

        if (lower.Contains(Localization.ResourceStrings.bA()))
        {
            return DataSourceType.TarantoolDB;
        }

        if (lower.Contains(Localization.ResourceStrings.ba()))
        {
            return DataSourceType.timescaledb;
        }

        if (lower.Contains(Localization.ResourceStrings.bB()) || lower.Contains(Localization.ResourceStrings.bb()))
        {
            return DataSourceType.arangodb;
        }

        if (lower.Contains(Localization.ResourceStrings.bC()))
        {
            return DataSourceType.arranudb;
        }

        if (lower.Contains(Localization.ResourceStrings.bc()))
        {
            return DataSourceType.akumuli;
        }

        if (lower.Contains(Localization.ResourceStrings.bE()))
        {
            return DataSourceType.aster;
        }

        if (lower.Contains(Localization.ResourceStrings.be()) || lower.Contains(Localization.ResourceStrings.bF()))
        {
            return DataSourceType.CockroachDB;
        }

        if (lower.Contains(Localization.ResourceStrings.bf()))
        {
            return DataSourceType.cratedb;
        }

        if (lower.Contains(Localization.ResourceStrings.bG()) || lower.Contains(Localization.ResourceStrings.bg()))
        {
            return DataSourceType.csvradar;
        }

        if (lower.Contains(Localization.ResourceStrings.bH()))
        {
            return DataSourceType.ClickHouse;
        }

        if (lower.Contains(Localization.ResourceStrings.bI()))
        {
            return DataSourceType.cognidb;
        }

        if (lower.Contains(Localization.ResourceStrings.bi()))
        {
            return DataSourceType.couchbase;
        }

        if (lower.Contains(Localization.ResourceStrings.bj()))
        {
            return DataSourceType.ComdbDB;
        }

        // Names that match no keyword keep the generic ODBC type, which is also the root node's
        // type.
        return DataSourceType.ODBC;
    }
}
