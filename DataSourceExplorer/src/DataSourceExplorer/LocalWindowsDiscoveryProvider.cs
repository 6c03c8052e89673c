/*
 * Builds the tree of local data sources for a Windows machine: ODBC data sources and OleDB
 * providers read from the registry, plus database service nodes gathered from Windows services,
 * client home folders, a command-line tool inside those homes, container listings and TCP
 * connection probes. DiscoverAsync drives everything and wraps each non-empty result list in a
 * category node. Service discovery first collects HomeEntry and ServiceEntry records, pairs
 * services with homes, and turns each pairing into a DataSourceNode through
 * AddLocalDatabaseServiceNode. Later async stages add a node only when its signature string has
 * not been seen yet. Registry paths, regex patterns, property keys and most display text come from
 * ResourceStrings members rather than literals. Many reads of WMI, files and child processes sit
 * in empty catch blocks, so a failure there yields fewer nodes instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ResourceStrings = Localization.ResourceStrings;

namespace DataSourceExplorer;

/// <summary>
/// Stateless provider: every helper is static, and all state is passed through local lists, hash
/// sets and the two private records at the end of the class, so concurrent DiscoverAsync calls
/// share nothing.
/// </summary>
public sealed class LocalWindowsDiscoveryProvider : IDataSourceDiscoveryProvider
{
    public string Name => "Local Windows";

    /// <summary>
    /// Only requests whose Kind is TargetKind.Local are claimed; the request's Target is used
    /// solely as the placeholder name when nothing is found.
    /// </summary>
    public bool CanHandle(DiscoveryRequest request)
        => request.Kind == TargetKind.Local;

    /// <summary>
    /// Runs three gatherers in a fixed order (ODBC, OleDB, local database services) and returns up
    /// to three category nodes whose children are the discovered entries. A category appears only
    /// when its gatherer returned at least one child, so the result can hold one, two or three
    /// categories, or a single placeholder node.
    /// </summary>
    public async Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        var results = new List<DataSourceNode>();

        var odbcNode = new DataSourceNode
        {
            DisplayName = "ODBC",
            Type = DataSourceType.ODBC,
            Kind = string.Empty,
            Subtitle = "This machine",
            Description = "Native driver and DSN catalog"
        };
        // Only the ODBC category receives this SelectionKind marker; the OleDB and service
        // categories are built without it.
        odbcNode.Properties["SelectionKind"] = "Category";
        odbcNode.Children.AddRange(DiscoverMachineOdbc());
        // An empty category is never added, so the caller does not see an ODBC heading when the
        // registry holds no data sources.
        if (odbcNode.Children.Count > 0)
        {
            results.Add(odbcNode);
        }

        var oleDbNode = new DataSourceNode
        {
            DisplayName = "OleDB",
            Type = DataSourceType.OleDb,
            Kind = string.Empty,
            Subtitle = "This machine",
            Description = "Native provider catalog"
        };
        oleDbNode.Children.AddRange(DiscoverOleDb());
        if (oleDbNode.Children.Count > 0)
        {
            results.Add(oleDbNode);
        }

        // The service category is typed DataSourceType.Oracle because every child produced by the
        // service stages carries that type.
        var localDatabaseServicesNode = new DataSourceNode
        {
            DisplayName = "Local Database Services",
            Type = DataSourceType.Oracle,
            Kind = string.Empty,
            Subtitle = "Windows services and client installs",
            Description = "Installed service instances and client homes used to guide server-side database discovery."
        };

        // The only awaited stage; it may start child processes and open TCP connections, so this
        // call dominates the running time of DiscoverAsync.
        localDatabaseServicesNode.Children.AddRange(await DiscoverLocalDatabaseServicesAsync().ConfigureAwait(false));
        if (localDatabaseServicesNode.Children.Count > 0)
        {
            results.Add(localDatabaseServicesNode);
        }

        // Reached only when all three categories were empty; the placeholder node uses the request
        // target as its name so the tree never comes back empty.
        if (results.Count == 0)
        {
            results.Add(new DataSourceNode
            {
                DisplayName = request.Target,
                Type = DataSourceType.Windows,
                Kind = string.Empty,
                Subtitle = "No local providers discovered yet",
                Description = "Open the Local category to enumerate drivers, providers, and services."
            });
        }

        return results;
    }

    /// <summary>
    /// Reads four registry locations in a fixed order: machine 64-bit, machine 32-bit, current user
    /// 64-bit, current user 32-bit. Because the later GroupBy keeps the first node of each group, a
    /// name defined in several places keeps the machine 64-bit entry; a name found only under the
    /// current user's 32-bit view survives as that entry.
    /// </summary>
    private static IEnumerable<DataSourceNode> DiscoverMachineOdbc()
    {
        var results = new List<DataSourceNode>();

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            AddOdbcNodes(RegistryHive.LocalMachine, view, "Machine", results);
        }

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            AddOdbcNodes(RegistryHive.CurrentUser, view, "Current User", results);
        }

        // Names are compared case-insensitively, so "Sales" and "SALES" collapse into one node;
        // GroupBy preserves first-seen order inside each group, which is what makes the scan order
        // above decide the winner. The result is sorted by name, also case-insensitively.
        return results
            .GroupBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same scheme as the ODBC scan but only under the local machine hive: the 64-bit view is read
    /// first, so it wins when both views list a provider under the same name.
    /// </summary>
    private static IEnumerable<DataSourceNode> DiscoverOleDb()
    {
        var results = new List<DataSourceNode>();

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            AddOleDbNodes(view, results);
        }

        return results
            .GroupBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Synchronous core of service discovery. It makes two passes: first over Windows services,
    /// pairing each with a home and its candidate SIDs, then over homes alone. Both passes feed one
    /// result list and one seen set, so a home-pass node whose signature equals a service-pass node
    /// is dropped. Each home is matched and read from disk several times, because HomePorts and
    /// TnsServiceNames re-read their files on every call.
    /// </summary>
    private static IEnumerable<DataSourceNode> DiscoverLocalDatabaseServices()
    {
        var results = new List<DataSourceNode>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var homes = DiscoverKnownOracleHomes().ToList();
        var localServices = DiscoverWindowsServices().ToList();
        // Takes the first positive port across homes in their sorted order; HomePorts returns
        // ascending ports, so this is the lowest port of the first home that has any. Example:
        // home A has no port file and home B lists 1530 and 1522, giving 1522. With no ports
        // anywhere it becomes 1521.
        var fallbackPort = homes.SelectMany(HomePorts).FirstOrDefault(p => p > 0);
        if (fallbackPort <= 0)
        {
            fallbackPort = 1521;
        }

        foreach (var serviceInfo in localServices)
        {
            // Only the first candidate SID takes part in home matching; when there are none an
            // empty string is passed, which makes MatchHomeForService skip its SID test.
            var candidateSids = DiscoverServiceSids(serviceInfo).ToList();
            var matchingHome = MatchHomeForService(serviceInfo, homes, candidateSids.FirstOrDefault() ?? string.Empty);
            var serviceNames = matchingHome == null
                ? new List<string>()
                : TnsServiceNames(matchingHome).ToList();
            // Uses the FirstOrDefault overload with an explicit default, so a matched home with no
            // port file still gets the fallback port rather than 0.
            var matchingPort = matchingHome == null
                ? fallbackPort
                : HomePorts(matchingHome).FirstOrDefault(port => port > 0, fallbackPort);
            // A service with no SID yields exactly one node, named by BuildCandidateDisplayName
            // and keyed only by port and possibly a service name.
            if (candidateSids.Count == 0)
            {
                var serviceName = serviceNames.FirstOrDefault();
                var displayName = BuildCandidateDisplayName(serviceInfo, matchingHome, serviceName);
                AddLocalDatabaseServiceNode(results, seen, displayName, matchingPort, string.Empty, serviceName ?? string.Empty, serviceInfo, matchingHome, matchingHome == null ? "Service" : "Client Home + Service");
                continue;
            }

            // Otherwise one node is created per SID; each SID picks its own service name through
            // ChooseServiceName against the same home's list.
            foreach (var sid in candidateSids)
            {
                var serviceName = ChooseServiceName(serviceNames, sid);
                // The home name is appended around resource-supplied delimiters only when the
                // matched home has a non-empty HomeName, so the same SID under two homes yields
                // two distinct display names and signatures.
                var displayName = matchingHome is { HomeName.Length: > 0 }
                    ? sid + ResourceStrings.dB() + matchingHome.HomeName + ResourceStrings.De()
                    : sid;
                AddLocalDatabaseServiceNode(results, seen, displayName, matchingPort, sid, serviceName, serviceInfo, matchingHome, matchingHome == null ? "Service" : "Client Home + Service");
            }
        }

        // Second pass: every home is reported even if no service matched it, so client-only
        // installs still show up. Nodes here carry no ServiceEntry, so they have no state or
        // log-on details.
        foreach (var home in homes)
        {
            var sids = HomeSids(home).ToList();
            var serviceNames = TnsServiceNames(home).ToList();
            // Each home uses its own lowest port, falling back to the value computed before the
            // first pass.
            var homePort = HomePorts(home).FirstOrDefault(port => port > 0, fallbackPort);

            // A home with neither SIDs nor service names still gets one node, named by HomeName
            // or, when that is blank, by its KeyName.
            if (sids.Count == 0 && serviceNames.Count == 0)
            {
                var displayName = !string.IsNullOrWhiteSpace(home.HomeName) ? home.HomeName : home.KeyName;
                AddLocalDatabaseServiceNode(results, seen, displayName, homePort, string.Empty, string.Empty, null, home, "Client Home");
                continue;
            }

            foreach (var sid in sids)
            {
                var serviceName = ChooseServiceName(serviceNames, sid);
                // Same naming rule as the service pass, so a SID already reported for this home by
                // the first pass produces an identical display name and is usually removed by the
                // seen set.
                var displayName = home.HomeName.Length > 0 ? sid + ResourceStrings.dB() + home.HomeName + ResourceStrings.De() : sid;
                AddLocalDatabaseServiceNode(results, seen, displayName, homePort, sid, serviceName, null, home, "Client Home");
            }

            // Service names stand in for SIDs only when the home has no SIDs at all, and at most
            // the first three names are turned into nodes.
            if (sids.Count == 0)
            {
                foreach (var serviceName in serviceNames.Take(3))
                {
                    var displayName = home.HomeName.Length > 0 ? serviceName + ResourceStrings.dB() + home.HomeName + ResourceStrings.De() : serviceName;
                    AddLocalDatabaseServiceNode(results, seen, displayName, homePort, string.Empty, serviceName, null, home, "Client Home");
                }
            }
        }

        // Final order is by display name, case-insensitive; the order in which nodes were added
        // matters only for which duplicate survived.
        return results
            .OrderBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Gathers homes from the 64-bit registry view, then the 32-bit view, then the file system.
    /// Entries are grouped by HomePath, or by KeyName when the path is blank, and the first of each
    /// group is kept, so registry entries win over file-system entries for the same folder. The
    /// result is sorted by HomeName.
    /// </summary>
    private static IEnumerable<HomeEntry> DiscoverKnownOracleHomes()
    {
        var homes = new List<HomeEntry>();
        AddRegistryHomes(RegistryView.Registry64, homes);
        AddRegistryHomes(RegistryView.Registry32, homes);
        foreach (var home in DiscoverOracleHomesFromFileSystem())
        {
            homes.Add(home);
        }

        return homes
            .GroupBy(home => !string.IsNullOrWhiteSpace(home.HomePath) ? home.HomePath : home.KeyName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(home => home.HomeName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Merges four sources of service records: the service controller API, a WMI query, the
    /// services registry key in both views, and a command-line tool. The first three add every
    /// candidate they find; the tool's entries are added only for names not present yet. The merge
    /// then keeps one record per name.
    /// </summary>
    private static IEnumerable<ServiceEntry> DiscoverWindowsServices()
    {
        var services = new List<ServiceEntry>();
        foreach (var service in DiscoverServiceControllerServices())
        {
            services.Add(service);
        }

        // Any WMI failure, including a missing management service or access denial, ends this
        // source silently; records already gathered from the other sources are kept.
        try
        {
            using var searcher = new ManagementObjectSearcher(ResourceStrings.jO());
            using var collection = searcher.Get();
            // Name, display name and path are read first because the candidate filter needs them;
            // state and log-on account are read only for services that pass it.
            foreach (ManagementObject service in collection)
            {
                var name = (service[ResourceStrings.jo()]?.ToString() ?? string.Empty).Trim();
                var displayName = (service[ResourceStrings.jP()]?.ToString() ?? string.Empty).Trim();
                var pathName = (service[ResourceStrings.jp()]?.ToString() ?? string.Empty).Trim();
                if (IsOracleServiceCandidate(name, displayName, pathName))
                {
                    var state = (service[ResourceStrings.jQ()]?.ToString() ?? string.Empty).Trim();
                    var logOnAs = (service[ResourceStrings.jq()]?.ToString() ?? string.Empty).Trim();
                    services.Add(new ServiceEntry(name, displayName, state, logOnAs, pathName));
                }
            }
        }
        catch
        {
        }

        // Registry-sourced records never have a State value, which lets the merge below prefer the
        // live records that do.
        AddRegistryServices(RegistryView.Registry64, services);
        AddRegistryServices(RegistryView.Registry32, services);

        // Tool records are checked against everything gathered so far by case-insensitive name;
        // they carry only name and state, so they mainly add services that the other sources
        // missed.
        foreach (var service in EnumerateServicesFromServiceControl())
        {
            if (!services.Any(existing => string.Equals(existing.Name, service.Name, StringComparison.OrdinalIgnoreCase)))
            {
                services.Add(service);
            }
        }

        // For each name the merge prefers a record with a non-empty State, then one with a
        // PathName, then one with a LogOnAs. Example: a controller record with state and a
        // registry record with path but no state share a name; the controller record wins. Ties
        // keep the earlier record because OrderByDescending is a stable sort.
        return services
            .GroupBy(service => service.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(service => !string.IsNullOrWhiteSpace(service.State))
                .ThenByDescending(service => !string.IsNullOrWhiteSpace(service.PathName))
                .ThenByDescending(service => !string.IsNullOrWhiteSpace(service.LogOnAs))
                .First())
            .OrderBy(service => service.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Enumerates services through ServiceController and reads each property in its own try block,
    /// so one property that throws blanks that field without skipping the service. An exception
    /// from GetServices or the loop itself ends enumeration but keeps the services collected so
    /// far.
    /// </summary>
    private static IEnumerable<ServiceEntry> DiscoverServiceControllerServices()
    {
        var services = new List<ServiceEntry>();
        try
        {
            foreach (var controller in ServiceController.GetServices())
            {
                string name;
                try
                {
                    name = controller.ServiceName?.Trim() ?? string.Empty;
                }
                catch
                {
                    name = string.Empty;
                }

                string displayName;
                try
                {
                    displayName = controller.DisplayName?.Trim() ?? string.Empty;
                }
                catch
                {
                    displayName = string.Empty;
                }

                // No path is available from the controller, so the candidate test here relies on
                // the name and display name alone; a service recognisable only by its executable
                // path is picked up by the WMI or registry sources instead.
                if (IsOracleServiceCandidate(name, displayName, string.Empty))
                {
                    string state;
                    try
                    {
                        state = controller.Status.ToString().Trim();
                    }
                    catch
                    {
                        state = string.Empty;
                    }

                    // The controller exposes neither the log-on account nor the image path, so
                    // both come from the service's registry key.
                    var registryInfo = ReadServiceRegistryInfo(name);
                    services.Add(new ServiceEntry(
                        name,
                        string.IsNullOrWhiteSpace(displayName) ? registryInfo.DisplayName : displayName,
                        state,
                        registryInfo.LogOnAs,
                        registryInfo.ImagePath));
                }
            }
        }
        catch
        {
        }

        return services;
    }

    /// <summary>
    /// Reads display name, image path and log-on account from the service's registry key, trying
    /// the 64-bit view first. The first view in which the key opens is returned even if its values
    /// are blank; a view that throws is skipped. A blank name or a key missing from both views
    /// yields three empty strings.
    /// </summary>
    private static (string DisplayName, string ImagePath, string LogOnAs) ReadServiceRegistryInfo(string serviceName)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                // The key path is the resource-supplied prefix followed directly by the service
                // name, so the prefix must end with the path separator.
                using var serviceKey = baseKey.OpenSubKey(ResourceStrings.jR() + serviceName);
                if (serviceKey == null)
                {
                    continue;
                }

                var displayName = (serviceKey.GetValue(ResourceStrings.jP())?.ToString() ?? string.Empty).Trim();
                var imagePath = (serviceKey.GetValue(ResourceStrings.jr())?.ToString() ?? string.Empty).Trim();
                var logOnAs = (serviceKey.GetValue(ResourceStrings.jS())?.ToString() ?? string.Empty).Trim();
                return (displayName, imagePath, logOnAs);
            }
            catch
            {
            }
        }

        return (string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Picks the home for a service by a fixed order of evidence: an exact SID match, then the
    /// service's normalized path containing a home path, then the service name or display name
    /// containing a home's HomeName or KeyName. If nothing matches and exactly one home exists,
    /// that home is returned anyway; with two or more unmatched homes the result is null.
    /// </summary>
    private static HomeEntry? MatchHomeForService(ServiceEntry serviceInfo, IReadOnlyList<HomeEntry> homes, string sid)
    {
        if (!string.IsNullOrWhiteSpace(sid))
        {
            var sidMatch = homes.FirstOrDefault(home => !string.IsNullOrWhiteSpace(home.Sid) && string.Equals(home.Sid, sid, StringComparison.OrdinalIgnoreCase));
            if (sidMatch != null)
            {
                return sidMatch;
            }
        }

        if (!string.IsNullOrWhiteSpace(serviceInfo.PathName))
        {
            // Homes from the registry and file system already hold normalized paths, so
            // normalizing the service path the same way lets a plain case-insensitive substring
            // test compare them.
            var normalizedPath = NormalizePath(serviceInfo.PathName);
            foreach (var home in homes)
            {
                if (!string.IsNullOrWhiteSpace(home.HomePath) && normalizedPath.Contains(home.HomePath, StringComparison.OrdinalIgnoreCase))
                {
                    return home;
                }
            }
        }

        // Within this loop each home is tested for name then key name before moving on, so the
        // first home in sorted order that matches either wins.
        foreach (var home in homes)
        {
            if (!string.IsNullOrWhiteSpace(home.HomeName))
            {
                if (serviceInfo.Name.Contains(home.HomeName, StringComparison.OrdinalIgnoreCase) ||
                    serviceInfo.DisplayName.Contains(home.HomeName, StringComparison.OrdinalIgnoreCase))
                {
                    return home;
                }
            }

            if (!string.IsNullOrWhiteSpace(home.KeyName))
            {
                if (serviceInfo.Name.Contains(home.KeyName, StringComparison.OrdinalIgnoreCase) ||
                    serviceInfo.DisplayName.Contains(home.KeyName, StringComparison.OrdinalIgnoreCase))
                {
                    return home;
                }
            }
        }

        // Single-home fallback: on a machine with one home, every unmatched service is attributed
        // to it.
        if (homes.Count == 1)
        {
            return homes[0];
        }

        return null;
    }

    /// <summary>
    /// Collects positive port numbers from capture group 1 of a resource-supplied pattern, applied
    /// to a resource-named file in each of the home's directories. A missing file is skipped and a
    /// read or regex failure abandons only that directory. The result is distinct and ascending,
    /// which callers rely on when they take the first value.
    /// </summary>
    private static IEnumerable<int> HomePorts(HomeEntry home)
    {
        var results = new List<int>();
        foreach (var directory in EnumerateTnsDirectories(home))
        {
            try
            {
                var filePath = Path.Combine(directory, ResourceStrings.js());
                if (!File.Exists(filePath))
                {
                    continue;
                }

                // The whole file is read into memory and matched case-insensitively; group 1 must
                // hold the digits, and values that do not parse as an int or are zero or negative
                // are ignored.
                foreach (Match match in Regex.Matches(File.ReadAllText(filePath), ResourceStrings.jT(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    if (int.TryParse(match.Groups[1].Value, out var port) && port > 0)
                    {
                        results.Add(port);
                    }
                }
            }
            catch
            {
            }
        }

        return results.Distinct().OrderBy(port => port).ToArray();
    }

    /// <summary>
    /// Collects service names from a resource-named file in each of the home's directories using
    /// three patterns, taking capture group 1 of each match. Names go through AddLocalCandidate, so
    /// they are trimmed, stripped of quotes and brackets, and deduplicated case-insensitively.
    /// Order is first-seen: directories in EnumerateTnsDirectories order, and within a file the
    /// three patterns in turn.
    /// </summary>
    private static IEnumerable<string> TnsServiceNames(HomeEntry home)
    {
        var services = new List<string>();
        foreach (var directory in EnumerateTnsDirectories(home))
        {
            try
            {
                var filePath = Path.Combine(directory, ResourceStrings.jt());
                if (File.Exists(filePath))
                {
                    var text = File.ReadAllText(filePath);
                    // Unlike the two patterns below, this one is matched with default options, so
                    // it is case-sensitive unless the pattern itself says otherwise.
                    foreach (Match match in Regex.Matches(text, ResourceStrings.jU()))
                    {
                        AddLocalCandidate(services, match.Groups[1].Value);
                    }

                    foreach (Match match in Regex.Matches(text, ResourceStrings.ju(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        AddLocalCandidate(services, match.Groups[1].Value);
                    }

                    foreach (Match match in Regex.Matches(text, ResourceStrings.jV(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        AddLocalCandidate(services, match.Groups[1].Value);
                    }
                }
            }
            catch
            {
            }
        }

        return services.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Builds the SID list for a home from three sources in order: the Sid value from the registry,
    /// file names in a subfolder of the home that match a resource pattern, and service names from
    /// TnsServiceNames that pass LooksLikeSid. First-seen order is kept, so a registry SID always
    /// comes first when present.
    /// </summary>
    private static IEnumerable<string> HomeSids(HomeEntry home)
    {
        var sids = new List<string>();
        AddLocalCandidate(sids, home.Sid);
        if (!string.IsNullOrWhiteSpace(home.HomePath))
        {
            var directory = Path.Combine(home.HomePath, ResourceStrings.cX());
            if (Directory.Exists(directory))
            {
                try
                {
                    // Only the top level of the folder is listed, filtered by a resource-supplied
                    // search pattern; the regex then extracts group 1 from each file name. A
                    // listing failure drops this source but keeps the registry SID.
                    foreach (var file in Directory.EnumerateFiles(directory, ResourceStrings.jv(), SearchOption.TopDirectoryOnly))
                    {
                        var match = Regex.Match(Path.GetFileName(file), ResourceStrings.jW(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        if (match.Success)
                        {
                            AddLocalCandidate(sids, match.Groups[1].Value);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        foreach (var serviceName in TnsServiceNames(home))
        {
            if (LooksLikeSid(serviceName))
            {
                AddLocalCandidate(sids, serviceName);
            }
        }

        return sids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Gathers SIDs for a service: the remainder of its name after a known prefix, then group 1 of
    /// two resource patterns matched against the display name and then the path name. A blank
    /// display name or path is skipped. The first entry is what MatchHomeForService uses.
    /// </summary>
    private static IEnumerable<string> DiscoverServiceSids(ServiceEntry serviceInfo)
    {
        var sids = new List<string>();
        if (TryExtractSidFromServiceName(serviceInfo.Name, out var sid))
        {
            AddLocalCandidate(sids, sid);
        }

        foreach (var text in new[] { serviceInfo.DisplayName, serviceInfo.PathName })
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            foreach (Match match in Regex.Matches(text, ResourceStrings.jw(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                AddLocalCandidate(sids, match.Groups[1].Value);
            }

            foreach (Match match in Regex.Matches(text, ResourceStrings.jX(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                AddLocalCandidate(sids, match.Groups[1].Value);
            }
        }

        return sids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns the directories in which a home's configuration files are looked for: the TnsAdmin
    /// folder first, then a fixed subfolder of the home path. Blank entries are dropped and
    /// duplicates removed case-insensitively, so a home whose TnsAdmin already points at that
    /// subfolder is searched once.
    /// </summary>
    private static IEnumerable<string> EnumerateTnsDirectories(HomeEntry home)
    {
        var directories = new List<string>();
        if (!string.IsNullOrWhiteSpace(home.TnsAdmin))
        {
            directories.Add(home.TnsAdmin);
        }

        if (!string.IsNullOrWhiteSpace(home.HomePath))
        {
            directories.Add(Path.Combine(home.HomePath, ResourceStrings.jx(), ResourceStrings.jY()));
        }

        return directories
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Picks one service name for a SID: an exact case-insensitive match, else the first name
    /// containing the SID, else the first name overall. Example: names ["SALESPDB", "SALES"] with
    /// SID "SALES" give "SALES"; names ["SALESPDB"] give "SALESPDB"; names ["HR"] give "HR".
    /// Returns an empty string only when no usable names exist.
    /// </summary>
    private static string ChooseServiceName(IEnumerable<string> serviceNames, string sid)
    {
        var candidates = serviceNames
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (candidates.Count == 0)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(sid))
        {
            var exactMatch = candidates.FirstOrDefault(candidate => string.Equals(candidate, sid, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(exactMatch))
            {
                return exactMatch;
            }

            var partialMatch = candidates.FirstOrDefault(candidate => candidate.Contains(sid, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(partialMatch))
            {
                return partialMatch;
            }
        }

        // A blank or empty SID skips both match tests and falls straight through to the first
        // candidate.
        return candidates[0];
    }

    /// <summary>
    /// Display name for a service that yielded no SID, by priority: the matched home's HomeName,
    /// then the chosen service name, then the service's display name, then its raw name.
    /// </summary>
    private static string BuildCandidateDisplayName(ServiceEntry serviceInfo, HomeEntry? home, string? serviceName)
    {
        if (!string.IsNullOrWhiteSpace(home?.HomeName))
        {
            return home.HomeName;
        }

        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            return serviceName;
        }

        if (!string.IsNullOrWhiteSpace(serviceInfo.DisplayName))
        {
            return serviceInfo.DisplayName;
        }

        return serviceInfo.Name;
    }

    /// <summary>
    /// Builds one service node and appends it unless an equal signature is already in seen. The
    /// caller owns seen, so nodes are dropped only against duplicates that share the same set. The
    /// node is fully built before the check, so a duplicate costs the formatting work but changes
    /// nothing.
    /// </summary>
    private static void AddLocalDatabaseServiceNode(
        List<DataSourceNode> results,
        HashSet<string> seen,
        string displayName,
        int port,
        string sid,
        string serviceName,
        ServiceEntry? serviceInfo,
        HomeEntry? home,
        string discoveryMode)
    {
        // Name fallback chain: the trimmed display name, else the SID, else the service name, else
        // a resource-supplied constant, so a node is never left without a name.
        string nodeName = string.IsNullOrWhiteSpace(displayName)
            ? !string.IsNullOrWhiteSpace(sid)
                ? sid
                : !string.IsNullOrWhiteSpace(serviceName) ? serviceName : ResourceStrings.eB()
            : displayName.Trim();
        // Any zero or negative port becomes 1521; the same normalized value is used in subtitle,
        // description, properties and connection string, so they always agree.
        int normalizedPort = port > 0 ? port : 1521;

        var subtitleParts = new List<string>();
        var description = new List<string>();
        if (serviceInfo?.State is { Length: > 0 })
        {
            subtitleParts.Add(serviceInfo.State);
        }

        // Subtitle pieces appear in a fixed order: service state when known, port, SID, service
        // name; they are joined with a resource separator below.
        subtitleParts.Add($"{ResourceStrings.jy()}{normalizedPort}");
        if (!string.IsNullOrWhiteSpace(sid))
        {
            subtitleParts.Add(ResourceStrings.jZ() + sid);
        }

        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            subtitleParts.Add(ResourceStrings.jz() + serviceName);
        }

        if (serviceInfo != null)
        {
            description.Add(ResourceStrings.KA() + serviceInfo.Name + ResourceStrings.Ka());
        }

        if (home != null)
        {
            description.Add(ResourceStrings.KB() + (string.IsNullOrWhiteSpace(home.HomeName) ? home.KeyName : home.HomeName) + ResourceStrings.Ka());
        }

        description.Add($"{ResourceStrings.Kb()}{normalizedPort}{ResourceStrings.dC()}");
        if (!string.IsNullOrWhiteSpace(sid))
        {
            description.Add(ResourceStrings.KC() + sid + ResourceStrings.Kc());
        }

        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            description.Add(ResourceStrings.KD() + serviceName + ResourceStrings.Kc());
        }

        if (home?.HomePath is { Length: > 0 })
        {
            description.Add(ResourceStrings.Kd() + home.HomePath + ResourceStrings.dC());
        }

        if (serviceInfo?.LogOnAs is { Length: > 0 })
        {
            description.Add(ResourceStrings.KE() + serviceInfo.LogOnAs + ResourceStrings.dC());
        }

        // This closing sentence is appended to every description regardless of which details
        // preceded it.
        description.Add(ResourceStrings.Ke());

        // A service name takes precedence over a SID when building the connection string; with
        // neither, the string carries only the port between the resource prefix and suffix.
        string connectionString;
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            if (string.IsNullOrWhiteSpace(sid))
            {
                connectionString = $"{ResourceStrings.KF()}{normalizedPort}{ResourceStrings.Kf()}";
            }
            else
            {
                connectionString = $"{ResourceStrings.KF()}{normalizedPort}{ResourceStrings.KG()}{sid}{ResourceStrings.Kf()}";
            }
        }
        else
        {
            connectionString = $"{ResourceStrings.KF()}{normalizedPort}{ResourceStrings.Kg()}{serviceName}{ResourceStrings.Kf()}";
        }

        var node = new DataSourceNode
        {
            DisplayName = nodeName,
            Type = DataSourceType.Oracle,
            Kind = string.Empty,
            Subtitle = string.Join(ResourceStrings.KH(), subtitleParts),
            Description = string.Join(ResourceStrings.Bj(), description),
            ConnectionString = connectionString
        };
        // The host property is set to the same resource value that ProbeLocalListenersAsync lists
        // as its first host, so signatures from both stages can compare equal.
        node.Properties[ResourceStrings.Kh()] = ResourceStrings.KI();
        node.Properties[ResourceStrings.Ki()] = normalizedPort.ToString();
        // The discovery mode string passed by the caller is stored as-is; callers use "Service",
        // "Client Home + Service", "Client Home" or a resource value.
        node.Properties[ResourceStrings.KJ()] = discoveryMode;

        if (!string.IsNullOrWhiteSpace(sid))
        {
            node.Properties[ResourceStrings.Kj()] = sid;
        }

        if (!string.IsNullOrWhiteSpace(serviceName))
        {
            node.Properties[ResourceStrings.KK()] = serviceName;
        }

        if (serviceInfo != null)
        {
            node.Properties[ResourceStrings.Kk()] = serviceInfo.Name;
            if (!string.IsNullOrWhiteSpace(serviceInfo.State))
            {
                node.Properties[ResourceStrings.KL()] = serviceInfo.State;
            }

            if (!string.IsNullOrWhiteSpace(serviceInfo.LogOnAs))
            {
                node.Properties[ResourceStrings.Kl()] = serviceInfo.LogOnAs;
            }
        }

        if (home?.HomeName is { Length: > 0 })
        {
            node.Properties[ResourceStrings.KM()] = home.HomeName;
        }

        if (home?.HomePath is { Length: > 0 })
        {
            node.Properties[ResourceStrings.Km()] = home.HomePath;
        }

        // The signature covers host, port, SID, service name, home name and display name, but not
        // the Windows service name or discovery mode, so the same target reached by two routes is
        // kept once.
        if (seen.Add(BuildLocalDatabaseServiceSignature(node)))
        {
            results.Add(node);
        }
    }

    /// <summary>
    /// Returns true when the name is non-blank and either starts with one resource prefix or
    /// contains another resource text, or when the display name contains a third text, or when the
    /// path name contains a fourth. The &amp;&amp; binds tighter than ||, so the first line and the
    /// display-name test are two independent alternatives. All tests ignore case.
    /// </summary>
    private static bool IsOracleServiceCandidate(string name, string displayName, string pathName)
    {
        if (!string.IsNullOrWhiteSpace(name) &&
            (name.StartsWith(ResourceStrings.KN(), StringComparison.OrdinalIgnoreCase) || name.Contains(ResourceStrings.Kn(), StringComparison.OrdinalIgnoreCase)) ||
            !string.IsNullOrWhiteSpace(displayName) && displayName.Contains(ResourceStrings.eB(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(pathName) && pathName.Contains(ResourceStrings.BM(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a normalized value only if no case-insensitive equal is present, so the first spelling
    /// seen is the one kept and list order reflects discovery order.
    /// </summary>
    private static void AddLocalCandidate(List<string> values, string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return;
        }

        string normalized = NormalizeLocalCandidate(candidate);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!values.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            values.Add(normalized);
        }
    }

    /// <summary>
    /// Trims whitespace, then strips any run of quotes, parentheses and semicolons from both ends,
    /// trims again and removes a trailing "::" plus digits. Example: "\"(SALES);\"" becomes SALES,
    /// and "SALES::2" becomes SALES. Blank input returns an empty string.
    /// </summary>
    private static string NormalizeLocalCandidate(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        return Regex.Replace(candidate.Trim().Trim('"', '\'', '(', ')', ';').Trim(), @"::\d+$", string.Empty, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Accepts tokens that start with a letter and continue with letters, digits, _, #, $ or -,
    /// after normalization. Example: "SALES_1" passes, "sales.corp" fails on the dot and "1SALES"
    /// fails on the first character.
    /// </summary>
    private static bool LooksLikeSid(string candidate)
    {
        string normalized = NormalizeLocalCandidate(candidate);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (normalized.Contains('.'))
        {
            return false;
        }

        return Regex.IsMatch(normalized, @"^[A-Za-z][A-Za-z0-9_#$-]*$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Succeeds only when the service name starts with the resource prefix, case-insensitively, and
    /// something non-blank remains after removing it and normalizing. A name that equals the prefix
    /// alone gives an empty sid and false.
    /// </summary>
    private static bool TryExtractSidFromServiceName(string? serviceName, out string sid)
    {
        sid = string.Empty;
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return false;
        }

        if (!serviceName.StartsWith(ResourceStrings.KN(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string value = serviceName;
        // The prefix is removed by length, not by text, which is safe because StartsWith above has
        // confirmed the name begins with it.
        int startIndex = ResourceStrings.KN().Length;
        sid = NormalizeLocalCandidate(value.Substring(startIndex, value.Length - startIndex));
        return !string.IsNullOrWhiteSpace(sid);
    }

    /// <summary>
    /// Signature used by AddLocalDatabaseServiceNode: host, port, SID, service name, home name and
    /// display name joined by a resource separator. Missing properties become empty, so two nodes
    /// lacking the same fields still compare equal on the rest.
    /// </summary>
    private static string BuildLocalDatabaseServiceSignature(DataSourceNode node)
    {
        node.Properties.TryGetValue(ResourceStrings.Kh(), out var host);
        node.Properties.TryGetValue(ResourceStrings.Ki(), out var port);
        node.Properties.TryGetValue(ResourceStrings.Kj(), out var sid);
        node.Properties.TryGetValue(ResourceStrings.KK(), out var service);
        node.Properties.TryGetValue(ResourceStrings.KM(), out var home);
        var separator = ResourceStrings.hV();

        return $"{host}{separator}{port}{separator}{sid}{separator}{service}{separator}{home}{separator}{node.DisplayName}";
    }

    /// <summary>
    /// Normalizes a path read from the registry or a service entry: expands environment variables,
    /// strips surrounding quotes, and, when a resource pattern matches, keeps only its named group.
    /// Slashes become backslashes and trailing backslashes are removed. Example: "%ROOT%/apps/db/"
    /// with ROOT set to C:\ becomes C:\\apps\db after expansion and trimming.
    /// </summary>
    private static string NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        // The pattern is matched case-insensitively; when it does not match, the whole expanded
        // string is kept.
        var match = Regex.Match(normalized, ResourceStrings.KP(), RegexOptions.IgnoreCase);
        if (match.Success)
        {
            normalized = match.Groups[ResourceStrings.Gf()].Value;
        }

        normalized = normalized.Replace('/', '\\').Trim();
        return normalized.TrimEnd('\\');
    }

    /// <summary>
    /// Wraps a trimmed driver name in resource-supplied opening and closing text unless it already
    /// starts and ends with them, so calling it twice does not double the wrapping. Both checks are
    /// ordinal, so case matters.
    /// </summary>
    private static string WrapDriverName(string? driverName)
    {
        var trimmed = (driverName ?? string.Empty).Trim();
        if (trimmed.StartsWith(ResourceStrings.Kp(), StringComparison.Ordinal) && trimmed.EndsWith(ResourceStrings.HI(), StringComparison.Ordinal))
        {
            return trimmed;
        }

        return ResourceStrings.Kp() + trimmed + ResourceStrings.HI();
    }

    /// <summary>
    /// The driver name is lower-cased but the resource texts are compared as given, with the
    /// default ordinal Contains. Any one hit classes the driver as a database-file driver.
    /// </summary>
    private static bool IsDatabaseFileDriver(string? driverName)
    {
        var name = (driverName ?? string.Empty).ToLowerInvariant();
        return name.Contains(ResourceStrings.KQ()) || name.Contains(ResourceStrings.Kq()) || name.Contains(ResourceStrings.KR()) || name.Contains(ResourceStrings.Kr());
    }

    /// <summary>
    /// Same lower-cased Contains scheme with five resource texts; a hit marks the driver as a
    /// workbook driver.
    /// </summary>
    private static bool IsWorkbookDriver(string? driverName)
    {
        var name = (driverName ?? string.Empty).ToLowerInvariant();
        return name.Contains(ResourceStrings.cU()) || name.Contains(ResourceStrings.KS()) || name.Contains(ResourceStrings.Ks()) || name.Contains(ResourceStrings.KT()) || name.Contains(ResourceStrings.Kt());
    }

    /// <summary>
    /// Same scheme with two resource texts; a hit marks the driver as a text-file driver.
    /// </summary>
    private static bool IsTextFileDriver(string? driverName)
    {
        var name = (driverName ?? string.Empty).ToLowerInvariant();
        return name.Contains(ResourceStrings.KU()) || name.Contains(ResourceStrings.Ku());
    }

    /// <summary>
    /// Path.GetExtension returns the extension including its dot, or an empty string for null or
    /// extension-less paths; each comparison ignores case.
    /// </summary>
    private static bool HasDatabaseFileExtension(string? path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        return extension.Equals(ResourceStrings.KV(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.Kv(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.KW(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.Kw(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasWorkbookExtension(string? path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        return extension.Equals(ResourceStrings.hp(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.KX(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.Kx(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.KY(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasTextFileExtension(string? path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        return extension.Equals(ResourceStrings.Ky(), StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(ResourceStrings.KZ(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a driver name to a DataSourceType with a chain of lower-cased Contains tests in which
    /// the first hit wins, so the order of the tests matters when one name contains several
    /// keywords. A null name is replaced by a resource default before lowering. Names matching
    /// nothing stay DataSourceType.ODBC.
    /// </summary>
    private static DataSourceType ClassifyDriver(string? driverName)
    {
        var name = (driverName ?? ResourceStrings.ag()).ToLowerInvariant();
        // The OleDb test runs first, so a driver name containing any of these three texts is
        // classed OleDb even if it also names a specific database.
        if (name.Contains(ResourceStrings.Bm()) || name.Contains(ResourceStrings.Kz()) || name.Contains(ResourceStrings.kA()))
        {
            return DataSourceType.OleDb;
        }

        if (name.Contains(ResourceStrings.BM()))
        {
            return DataSourceType.Oracle;
        }

        if (name.Contains(ResourceStrings.BK()))
        {
            return DataSourceType.MySql;
        }

        if (name.Contains(ResourceStrings.Bk()))
        {
            return DataSourceType.MariaDb;
        }

        if (name.Contains(ResourceStrings.BL()) || name.Contains(ResourceStrings.Bl()))
        {
            return DataSourceType.PostgreSql;
        }

        if (name.Contains(ResourceStrings.Bp()))
        {
            return DataSourceType.Db2;
        }

        if (name.Contains(ResourceStrings.BQ()))
        {
            return DataSourceType.Informix;
        }

        if (name.Contains(ResourceStrings.Bq()))
        {
            return DataSourceType.Sybase;
        }

        if (name.Contains(ResourceStrings.Br()))
        {
            return DataSourceType.Teradata;
        }

        if (name.Contains(ResourceStrings.Bx()))
        {
            return DataSourceType.SapHana;
        }

        if (name.Contains(ResourceStrings.BY()))
        {
            return DataSourceType.Snowflake;
        }

        if (name.Contains(ResourceStrings.ka()))
        {
            return DataSourceType.Databricks;
        }

        if (name.Contains(ResourceStrings.bd()))
        {
            return DataSourceType.Hive;
        }

        // Four alternative texts map to SqlServer; because this test comes after the many earlier
        // ones, a name that also contains one of their texts is classed by that earlier test
        // instead.
        if (name.Contains(ResourceStrings.bS()) || name.Contains(ResourceStrings.bT()) || name.Contains(ResourceStrings.bs()) || name.Contains(ResourceStrings.kB()))
        {
            return DataSourceType.SqlServer;
        }

        if (name.Contains(ResourceStrings.Bo()))
        {
            return DataSourceType.Excel;
        }

        if (name.Contains(ResourceStrings.Bs()))
        {
            return DataSourceType.Firebird;
        }

        if (name.Contains(ResourceStrings.BT()))
        {
            return DataSourceType.Interbase;
        }

        if (name.Contains(ResourceStrings.Bt()))
        {
            return DataSourceType.Ingres;
        }

        if (name.Contains(ResourceStrings.BU()))
        {
            return DataSourceType.Progress;
        }

        if (name.Contains(ResourceStrings.BV()) || name.Contains(ResourceStrings.Bv()))
        {
            return DataSourceType.Pervasive;
        }

        if (name.Contains(ResourceStrings.BW()) || name.Contains(ResourceStrings.Bw()) || name.Contains(ResourceStrings.BX()))
        {
            return DataSourceType.Cache;
        }

        if (name.Contains(ResourceStrings.By()) || name.Contains(ResourceStrings.BZ()))
        {
            return DataSourceType.Vertica;
        }

        if (name.Contains(ResourceStrings.Bz()))
        {
            return DataSourceType.Netezza;
        }

        if (name.Contains(ResourceStrings.bA()))
        {
            return DataSourceType.Greenplum;
        }

        if (name.Contains(ResourceStrings.ba()))
        {
            return DataSourceType.Redshift;
        }

        if (name.Contains(ResourceStrings.bB()) || name.Contains(ResourceStrings.bb()))
        {
            return DataSourceType.BigQuery;
        }

        if (name.Contains(ResourceStrings.bC()))
        {
            return DataSourceType.Presto;
        }

        if (name.Contains(ResourceStrings.bc()))
        {
            return DataSourceType.Trino;
        }

        if (name.Contains(ResourceStrings.bE()))
        {
            return DataSourceType.Impala;
        }

        if (name.Contains(ResourceStrings.be()) || name.Contains(ResourceStrings.bF()))
        {
            return DataSourceType.Spark;
        }

        if (name.Contains(ResourceStrings.bf()))
        {
            return DataSourceType.Drill;
        }

        if (name.Contains(ResourceStrings.bG()) || name.Contains(ResourceStrings.bg()))
        {
            return DataSourceType.Cassandra;
        }

        if (name.Contains(ResourceStrings.bH()) || name.Contains(ResourceStrings.bh()))
        {
            return DataSourceType.MongoDb;
        }

        if (name.Contains(ResourceStrings.bI()))
        {
            return DataSourceType.CouchDb;
        }

        if (name.Contains(ResourceStrings.bi()))
        {
            return DataSourceType.Couchbase;
        }

        if (name.Contains(ResourceStrings.bj()))
        {
            return DataSourceType.Redis;
        }

        if (name.Contains(ResourceStrings.BP()))
        {
            return DataSourceType.Elasticsearch;
        }

        if (name.Contains(ResourceStrings.bk()) || name.Contains(ResourceStrings.bL()))
        {
            return DataSourceType.ClickHouse;
        }

        if (name.Contains(ResourceStrings.bM()) || name.Contains(ResourceStrings.bm()))
        {
            return DataSourceType.DBase;
        }

        if (name.Contains(ResourceStrings.bN()))
        {
            return DataSourceType.FoxPro;
        }

        if (name.Contains(ResourceStrings.kb()) || name.Contains(ResourceStrings.kC()))
        {
            return DataSourceType.Sqlite;
        }

        if (name.Contains(ResourceStrings.by()))
        {
            return DataSourceType.Access;
        }

        if (name.Contains(ResourceStrings.bO()) || name.Contains(ResourceStrings.bo()))
        {
            return DataSourceType.Csv;
        }

        if (name.Contains(ResourceStrings.bp()) || name.Contains(ResourceStrings.kc()))
        {
            return DataSourceType.Xml;
        }

        if (name.Contains(ResourceStrings.bn()))
        {
            return DataSourceType.Text;
        }

        if (name.Contains(ResourceStrings.bQ()) || name.Contains(ResourceStrings.bq()))
        {
            return DataSourceType.Json;
        }

        if (name.Contains(ResourceStrings.bv()))
        {
            return DataSourceType.SharePoint;
        }

        if (name.Contains(ResourceStrings.bw()))
        {
            return DataSourceType.QuickBooks;
        }

        if (name.Contains(ResourceStrings.bW()))
        {
            return DataSourceType.Dynamics;
        }

        return DataSourceType.ODBC;
    }

    /// <summary>
    /// Combines four stages in order: the synchronous service and home scan, the home tool,
    /// container listings, then TCP probes. All share one seen set keyed by
    /// BuildDiscoveredNodeSignature, so a later stage adds only genuinely new targets. Probing runs
    /// last because it reads ports, SIDs and service names from the nodes gathered so far.
    /// </summary>
    private static async Task<IReadOnlyList<DataSourceNode>> DiscoverLocalDatabaseServicesAsync()
    {
        var results = DiscoverLocalDatabaseServices().ToList();
        // The seen set is seeded from the first stage with the broader signature, which differs
        // from the one AddLocalDatabaseServiceNode used internally, so nodes already kept there
        // are never removed here.
        var seen = new HashSet<string>(results.Select(BuildDiscoveredNodeSignature), StringComparer.OrdinalIgnoreCase);

        foreach (var node in await DiscoverServicesFromHomeToolsAsync(DiscoverKnownOracleHomes().ToList()).ConfigureAwait(false))
        {
            if (seen.Add(BuildDiscoveredNodeSignature(node)))
            {
                results.Add(node);
            }
        }

        foreach (var node in await DiscoverContainerListenersAsync().ConfigureAwait(false))
        {
            if (seen.Add(BuildDiscoveredNodeSignature(node)))
            {
                results.Add(node);
            }
        }

        foreach (var node in await ProbeLocalListenersAsync(results).ConfigureAwait(false))
        {
            if (seen.Add(BuildDiscoveredNodeSignature(node)))
            {
                results.Add(node);
            }
        }

        return results
            .OrderBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Runs a tool found inside each home, or via an environment variable, with two argument sets
    /// and a 5-second limit each, and turns every SID parsed from successful output into a node.
    /// SIDs are deduplicated across all tools and runs. After the first tool whose runs produced
    /// any node, the remaining tools are skipped.
    /// </summary>
    private static async Task<IReadOnlyList<DataSourceNode>> DiscoverServicesFromHomeToolsAsync(IReadOnlyList<HomeEntry> homes)
    {
        var results = new List<DataSourceNode>();
        var seenSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var toolPath in FindHomeToolFiles(homes, ResourceStrings.kJ()))
        {
            foreach (var arguments in new[] { ResourceStrings.Vr(), ResourceStrings.VS() })
            {
                (int ExitCode, string Output, string Error) result;
                try
                {
                    // A start failure, such as a missing or blocked executable, skips only this
                    // argument set; a timeout comes back as exit code -1 and is skipped by the
                    // test below.
                    result = await RunProcessAsync(toolPath, arguments, 5000).ConfigureAwait(false);
                }
                catch
                {
                    continue;
                }

                if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
                {
                    continue;
                }

                foreach (var sid in ParseSidsFromToolOutput(result.Output))
                {
                    if (!seenSids.Add(sid))
                    {
                        continue;
                    }

                    // The home is found either by an equal SID or by the tool's path lying under
                    // the home's tool subfolder; whichever home comes first in the list and
                    // satisfies either test is used.
                    var home = homes.FirstOrDefault(candidate =>
                        !string.IsNullOrWhiteSpace(candidate.Sid) && string.Equals(candidate.Sid, sid, StringComparison.OrdinalIgnoreCase) ||
                        !string.IsNullOrWhiteSpace(candidate.HomePath) && toolPath.StartsWith(Path.Combine(candidate.HomePath, ResourceStrings.CN()), StringComparison.OrdinalIgnoreCase));
                    var serviceName = ChooseServiceName(home == null ? new List<string>() : TnsServiceNames(home).ToList(), sid);
                    // Without a matching home the port is 1521; with one, its lowest configured
                    // port, still defaulting to 1521.
                    var port = home == null ? 1521 : HomePorts(home).FirstOrDefault(value => value > 0, 1521);
                    var displayName = home is { HomeName.Length: > 0 }
                        ? sid + ResourceStrings.dB() + home.HomeName + ResourceStrings.De()
                        : sid;
                    // A fresh seen set is rebuilt from the current results for every SID, so
                    // duplicates are checked only against nodes this method has already produced.
                    AddLocalDatabaseServiceNode(
                        results,
                        new HashSet<string>(results.Select(BuildLocalDatabaseServiceSignature), StringComparer.OrdinalIgnoreCase),
                        displayName,
                        port,
                        sid,
                        serviceName,
                        null,
                        home,
                        ResourceStrings.kN());
                }
            }

            if (results.Count > 0)
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Finds a container tool, lists containers with a resource-supplied argument string and builds
    /// one node per published port of each container that looks relevant. Listing lines must split
    /// on '|' into at least four columns: id, image, name, published ports. A missing tool,
    /// non-zero exit or empty output returns an empty array.
    /// </summary>
    private static async Task<IReadOnlyList<DataSourceNode>> DiscoverContainerListenersAsync()
    {
        var toolPath = await FindContainerToolAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(toolPath))
        {
            return Array.Empty<DataSourceNode>();
        }

        var listing = await RunProcessAsync(toolPath, ResourceStrings.Vl(), 5000).ConfigureAwait(false);
        if (listing.ExitCode != 0 || string.IsNullOrWhiteSpace(listing.Output))
        {
            return Array.Empty<DataSourceNode>();
        }

        var results = new List<DataSourceNode>();
        foreach (var line in listing.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var columns = line.Split('|');
            if (columns.Length < 4)
            {
                continue;
            }

            var containerId = columns[0].Trim();
            var image = columns[1].Trim();
            var containerName = columns[2].Trim();
            var publishedPorts = columns[3].Trim();
            var imageAndName = image + ResourceStrings.Bj() + containerName;
            // A container is kept when its image or name contains a resource text, or its port
            // column contains one of two other resource texts; everything else is skipped before
            // any inspect call.
            if (!imageAndName.Contains(ResourceStrings.BM(), StringComparison.OrdinalIgnoreCase) &&
                !publishedPorts.Contains(ResourceStrings.eC(), StringComparison.OrdinalIgnoreCase) &&
                !publishedPorts.Contains(ResourceStrings.VM(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The container id is appended directly to a command-line argument, so only ids that
            // start with a letter or digit and continue with letters, digits, '_', '.' or '-' are
            // passed on.
            if (!Regex.IsMatch(containerId, @"^[A-Za-z0-9][A-Za-z0-9_.-]*$", RegexOptions.CultureInvariant))
            {
                continue;
            }

            // The inspect result's exit code is not checked; an empty or failed output simply
            // contributes no ports, service names or SIDs.
            var inspect = await RunProcessAsync(toolPath, ResourceStrings.Vm() + containerId, 5000).ConfigureAwait(false);
            // Ports from the listing and from the inspect output are merged, deduplicated and
            // sorted; a container with no parseable port produces no node.
            var ports = ParsePublishedPorts(publishedPorts)
                .Concat(ParseInspectPorts(inspect.Output))
                .Distinct()
                .OrderBy(port => port)
                .ToArray();
            if (ports.Length == 0)
            {
                continue;
            }

            // Defaults chosen from the image and name come first, followed by names parsed from
            // the inspect output, so serviceNames[0] is a default whenever DefaultServiceNamesFor
            // returned one.
            var serviceNames = DefaultServiceNamesFor(imageAndName)
                .Concat(ParseInspectServiceNames(inspect.Output))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Only the first SID parsed from the inspect output is used, and it is shared by every
            // port of this container.
            var sid = ParseInspectSids(inspect.Output).FirstOrDefault() ?? string.Empty;

            foreach (var port in ports)
            {
                string displayName;
                if (serviceNames.Length == 0)
                {
                    displayName = string.IsNullOrWhiteSpace(sid)
                        ? $"{ResourceStrings.VN()}{containerName}{ResourceStrings.dB()}{port}{ResourceStrings.De()}"
                        : $"{ResourceStrings.VN()}{containerName}{ResourceStrings.dB()}{port}{ResourceStrings.IP()}{sid}{ResourceStrings.De()}";
                }
                else
                {
                    displayName = $"{ResourceStrings.VN()}{containerName}{ResourceStrings.dB()}{port}{ResourceStrings.IP()}{serviceNames[0]}{ResourceStrings.De()}";
                }

                string connectionString;
                if (serviceNames.Length == 0)
                {
                    connectionString = string.IsNullOrWhiteSpace(sid)
                        ? $"{ResourceStrings.Vn()}{port}{ResourceStrings.Kf()}"
                        : $"{ResourceStrings.Vn()}{port}{ResourceStrings.KG()}{sid}{ResourceStrings.Kf()}";
                }
                else
                {
                    connectionString = $"{ResourceStrings.Vn()}{port}{ResourceStrings.Kg()}{serviceNames[0]}{ResourceStrings.Kf()}";
                }

                // The first service name goes into the connection string; any further names are
                // listed in the description, joined by a resource separator.
                var description = ResourceStrings.VO();
                if (serviceNames.Length > 1)
                {
                    description = description + ResourceStrings.Vo() + string.Join(ResourceStrings.gr(), serviceNames.Skip(1)) + ResourceStrings.dC();
                }

                var node = new DataSourceNode
                {
                    DisplayName = displayName,
                    Type = DataSourceType.Oracle,
                    Kind = string.Empty,
                    Subtitle = $"{ResourceStrings.VP()}{containerName}{ResourceStrings.Vp()}{port}",
                    Description = description,
                    ConnectionString = connectionString
                };
                // The host property uses a second resource host value, not the one written by
                // AddLocalDatabaseServiceNode, so container nodes carry a distinct host in their
                // signature.
                node.Properties[ResourceStrings.Kh()] = ResourceStrings.Lk();
                node.Properties[ResourceStrings.Ki()] = port.ToString();
                node.Properties[ResourceStrings.VQ()] = containerId;
                node.Properties[ResourceStrings.kW()] = containerName;
                node.Properties[ResourceStrings.Lt()] = image;
                node.Properties[ResourceStrings.KJ()] = ResourceStrings.Vq();
                if (serviceNames.Length != 0)
                {
                    node.Properties[ResourceStrings.KK()] = serviceNames[0];
                    node.Properties[ResourceStrings.VR()] = string.Join(ResourceStrings.gr(), serviceNames);
                }

                if (!string.IsNullOrWhiteSpace(sid))
                {
                    node.Properties[ResourceStrings.Kj()] = sid;
                }

                results.Add(node);
            }
        }

        return results;
    }

    /// <summary>
    /// Tries TCP connections to up to three host names, each on a set of ports, and returns one
    /// node per open host and port pair. Ports come from the given nodes plus 1521 and 1522,
    /// deduplicated and ascending. Example: nodes on 1521 and 1530 give ports 1521, 1522, 1530, so
    /// up to nine attempts of 1.2 seconds each, run one after another.
    /// </summary>
    private static async Task<IReadOnlyList<DataSourceNode>> ProbeLocalListenersAsync(IReadOnlyList<DataSourceNode> nodes)
    {
        var results = new List<DataSourceNode>();
        // The two resource host values and the machine name are deduplicated case-insensitively,
        // so a machine name equal to one of them is probed once.
        var hosts = new[] { ResourceStrings.KI(), ResourceStrings.Lk(), Environment.MachineName }
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var ports = nodes
            .Select(node => node.Properties.TryGetValue(ResourceStrings.Ki(), out var value) && int.TryParse(value, out var parsed) ? parsed : 0)
            .Where(port => port > 0)
            .Concat(new[] { 1521, 1522 })
            .Distinct()
            .OrderBy(port => port)
            .ToArray();
        // The service name and SID are the first non-blank ones found across all nodes, so every
        // probe node reuses the same pair even if it came from a different home or container.
        var serviceName = nodes
            .Select(node => node.Properties.TryGetValue(ResourceStrings.KK(), out var value) ? value : string.Empty)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        var sid = nodes
            .Select(node => node.Properties.TryGetValue(ResourceStrings.Kj(), out var value) ? value : string.Empty)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

        foreach (var host in hosts)
        {
            foreach (var port in ports)
            {
                // A closed port, refused connection or timeout just skips this pair; nothing is
                // recorded for it.
                if (!await IsTcpListeningAsync(host, port, 1200).ConfigureAwait(false))
                {
                    continue;
                }

                // The display name spells out the host only when it differs from the first
                // resource host, which gets the shorter format.
                var displayName = !host.Equals(ResourceStrings.KI(), StringComparison.OrdinalIgnoreCase)
                    ? $"{ResourceStrings.VJ()}{host}{ResourceStrings.jj()}{port}"
                    : $"{ResourceStrings.Vj()}{port}";

                string connectionString;
                if (string.IsNullOrWhiteSpace(serviceName))
                {
                    connectionString = string.IsNullOrWhiteSpace(sid)
                        ? $"{ResourceStrings.Lo()}{host}{ResourceStrings.LM()}{port}{ResourceStrings.Kf()}"
                        : $"{ResourceStrings.Lo()}{host}{ResourceStrings.LM()}{port}{ResourceStrings.KG()}{sid}{ResourceStrings.Kf()}";
                }
                else
                {
                    connectionString = $"{ResourceStrings.Lo()}{host}{ResourceStrings.LM()}{port}{ResourceStrings.Kg()}{serviceName}{ResourceStrings.Kf()}";
                }

                var node = new DataSourceNode
                {
                    DisplayName = displayName,
                    Type = DataSourceType.Oracle,
                    Kind = string.Empty,
                    Subtitle = ResourceStrings.VK(),
                    Description = ResourceStrings.Vk(),
                    ConnectionString = connectionString
                };

                node.Properties[ResourceStrings.Kh()] = host;
                node.Properties[ResourceStrings.Ki()] = port.ToString();
                node.Properties[ResourceStrings.KJ()] = ResourceStrings.VL();
                if (!string.IsNullOrWhiteSpace(serviceName))
                {
                    node.Properties[ResourceStrings.KK()] = serviceName;
                }

                if (!string.IsNullOrWhiteSpace(sid))
                {
                    node.Properties[ResourceStrings.Kj()] = sid;
                }

                results.Add(node);
            }
        }

        return results;
    }

    /// <summary>
    /// Returns the first candidate that, run with a resource-supplied argument and a 4-second
    /// limit, exits with code 0 or writes anything to standard output. Candidates that fail to
    /// start are skipped; null means none responded.
    /// </summary>
    private static async Task<string?> FindContainerToolAsync()
    {
        foreach (var candidate in EnumerateContainerToolCandidates())
        {
            try
            {
                var result = await RunProcessAsync(candidate, ResourceStrings.VV(), 4000).ConfigureAwait(false);
                if (result.ExitCode == 0 || !string.IsNullOrWhiteSpace(result.Output))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Lists tool locations in a fixed order: a bare command name first, then paths under Program
    /// Files and the user's local application data. The bare name is kept without a file check so
    /// that the process start can resolve it; each full path is kept only when the file exists.
    /// </summary>
    private static IEnumerable<string> EnumerateContainerToolCandidates()
    {
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<string>();
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // AddToolCandidate drops exact duplicates, compared case-insensitively.
        AddToolCandidate(ResourceStrings.kD(), seenDirectories, candidates);
        AddToolCandidate(Path.Combine(programFiles, ResourceStrings.kd(), ResourceStrings.kd(), ResourceStrings.kE(), ResourceStrings.CN(), ResourceStrings.ke()), seenDirectories, candidates);
        AddToolCandidate(Path.Combine(programFiles, ResourceStrings.kd(), ResourceStrings.kd(), ResourceStrings.kE(), ResourceStrings.ke()), seenDirectories, candidates);
        AddToolCandidate(Path.Combine(programFiles, ResourceStrings.kd(), ResourceStrings.kd(), ResourceStrings.kE(), ResourceStrings.CN(), ResourceStrings.kF()), seenDirectories, candidates);
        AddToolCandidate(Path.Combine(localApplicationData, ResourceStrings.kf(), ResourceStrings.kd(), ResourceStrings.kd(), ResourceStrings.kE(), ResourceStrings.CN(), ResourceStrings.ke()), seenDirectories, candidates);
        AddToolCandidate(Path.Combine(localApplicationData, ResourceStrings.kf(), ResourceStrings.kd(), ResourceStrings.kd(), ResourceStrings.kE(), ResourceStrings.CN(), ResourceStrings.kF()), seenDirectories, candidates);

        return candidates.Where(candidate => candidate.Equals(ResourceStrings.kD(), StringComparison.OrdinalIgnoreCase) || File.Exists(candidate));
    }

    /// <summary>
    /// Looks for home folders on disk: first the folder named by an environment variable, then up
    /// to 200 directories, at most four levels deep, under each of four root folders. Every
    /// directory seen is passed to AddHomeCandidate, which keeps only folders that pass
    /// LooksLikeOracleHome and have not been seen.
    /// </summary>
    private static IEnumerable<HomeEntry> DiscoverOracleHomesFromFileSystem()
    {
        var seenHomePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var homes = new List<HomeEntry>();
        AddHomeCandidate(Environment.GetEnvironmentVariable(ResourceStrings.kG()), ResourceStrings.kg(), seenHomePaths, homes);

        // If the system directory has no root, a resource-supplied root is used instead.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? ResourceStrings.kH();
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ResourceStrings.eB()),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), ResourceStrings.eB()),
            Path.Combine(systemRoot, ResourceStrings.BM()),
            Path.Combine(systemRoot, ResourceStrings.kh())
        }
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // The breadth-first walk is lazy, so AddHomeCandidate's checks run while directories
            // are still being discovered.
            foreach (var directory in EnumerateDirectoriesBreadthFirst(root, 4, 200))
            {
                AddHomeCandidate(directory, ResourceStrings.Ca(), seenHomePaths, homes);
            }
        }

        return homes;
    }

    /// <summary>
    /// Yields directories breadth-first starting with the root itself. maxDepth 4 means depths 0 to
    /// 4 are yielded but children of depth-4 folders are not listed. maxCount caps the total of
    /// yielded plus queued folders, so with 200 at most 200 paths come out. A folder that cannot be
    /// listed is still yielded but not expanded.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectoriesBreadthFirst(string rootPath, int maxDepth, int maxCount)
    {
        var visited = 0;
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((rootPath, 0));

        while (queue.Count > 0 && visited < maxCount)
        {
            var (directory, depth) = queue.Dequeue();
            yield return directory;
            visited++;

            if (depth >= maxDepth)
            {
                continue;
            }

            string[] subdirectories;
            try
            {
                subdirectories = Directory.GetDirectories(directory);
            }
            catch
            {
                continue;
            }

            foreach (var subdirectory in subdirectories)
            {
                // Counting queued entries stops the queue from growing past the remaining budget;
                // siblings beyond the cap are dropped in the order Directory.GetDirectories
                // returned them.
                if (visited + queue.Count >= maxCount)
                {
                    break;
                }

                queue.Enqueue((subdirectory, depth + 1));
            }
        }
    }

    /// <summary>
    /// Normalizes a candidate path and, when its last segment equals the tool subfolder name, steps
    /// up to the parent, so both a home folder and its tool subfolder resolve to the same home
    /// path.
    /// </summary>
    private static string NormalizeHomeCandidate(string? rawPath)
    {
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (string.Equals(Path.GetFileName(normalized), ResourceStrings.CN(), StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(normalized);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                normalized = parent;
            }
        }

        return normalized;
    }

    /// <summary>
    /// A folder counts as a home only if it has the tool subfolder and that subfolder holds at
    /// least one of four named files, or, failing that, the home has the network configuration
    /// subfolder. Any I/O exception counts as not a home.
    /// </summary>
    private static bool LooksLikeOracleHome(string homePath)
    {
        try
        {
            var binPath = Path.Combine(homePath, ResourceStrings.CN());
            if (!Directory.Exists(binPath))
            {
                return false;
            }

            if (File.Exists(Path.Combine(binPath, ResourceStrings.kI())) ||
                File.Exists(Path.Combine(binPath, ResourceStrings.ki())) ||
                File.Exists(Path.Combine(binPath, ResourceStrings.kJ())) ||
                File.Exists(Path.Combine(binPath, ResourceStrings.kj())))
            {
                return true;
            }

            return Directory.Exists(Path.Combine(homePath, ResourceStrings.jx(), ResourceStrings.jY()));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Collects existing paths of one tool file: each home's HomePath first, then the folder from
    /// an environment variable, deduplicated case-insensitively. Order matters because
    /// DiscoverServicesFromHomeToolsAsync stops after the first productive tool.
    /// </summary>
    private static IEnumerable<string> FindHomeToolFiles(IReadOnlyList<HomeEntry> homes, string fileName)
    {
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        foreach (var home in homes)
        {
            AddToolFile(home.HomePath, fileName, seenFiles, files);
        }

        AddToolFile(Environment.GetEnvironmentVariable(ResourceStrings.kG()), fileName, seenFiles, files);
        return files;
    }

    /// <summary>
    /// Extracts positive port numbers from a resource-supplied named group in the listing's port
    /// column; unparseable or non-positive values are ignored and the result is distinct and
    /// ascending.
    /// </summary>
    private static IEnumerable<int> ParsePublishedPorts(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<int>();
        }

        var ports = new List<int>();
        foreach (Match match in Regex.Matches(text, ResourceStrings.kK(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (int.TryParse(match.Groups[ResourceStrings.kk()].Value, out var port) && port > 0)
            {
                ports.Add(port);
            }
        }

        return ports.Distinct().OrderBy(port => port).ToArray();
    }

    /// <summary>
    /// Same extraction as ParsePublishedPorts with a different pattern, applied to the inspect
    /// output.
    /// </summary>
    private static IEnumerable<int> ParseInspectPorts(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<int>();
        }

        var ports = new List<int>();
        foreach (Match match in Regex.Matches(text, ResourceStrings.kL(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (int.TryParse(match.Groups[ResourceStrings.kk()].Value, out var port) && port > 0)
            {
                ports.Add(port);
            }
        }

        return ports.Distinct().OrderBy(port => port).ToArray();
    }

    /// <summary>
    /// Collects service names from a named group of a pattern over the inspect output, normalizing
    /// and deduplicating them through AddLocalCandidate.
    /// </summary>
    private static IEnumerable<string> ParseInspectServiceNames(string text)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return results;
        }

        foreach (Match match in Regex.Matches(text, ResourceStrings.kl(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            AddLocalCandidate(results, match.Groups[ResourceStrings.kM()].Value);
        }

        return results.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Same as ParseInspectServiceNames but with a SID pattern; callers use only the first result.
    /// </summary>
    private static IEnumerable<string> ParseInspectSids(string text)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return results;
        }

        foreach (Match match in Regex.Matches(text, ResourceStrings.km(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            AddLocalCandidate(results, match.Groups[ResourceStrings.kM()].Value);
        }

        return results.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Extracts SID-like tokens from tool output line by line. Text after the last colon is kept
    /// when the colon is not the final character; otherwise the whole line is kept. Tokens matching
    /// a resource pattern are accepted when they are not in the ignore list and pass LooksLikeSid.
    /// Example: "Instance: ALPHA BETA" leaves "ALPHA BETA", which is then tokenized.
    /// </summary>
    private static IEnumerable<string> ParseSidsFromToolOutput(string output)
    {
        var results = new List<string>();
        // Words in this set are rejected case-insensitively even when they would otherwise look
        // like SIDs.
        var ignoredWords = new HashSet<string>(
            new[]
            {
                ResourceStrings.kN(), ResourceStrings.kn(), ResourceStrings.kO(), ResourceStrings.ko(), ResourceStrings.kP(),
                ResourceStrings.kp(), ResourceStrings.kQ(), ResourceStrings.EH(), ResourceStrings.kq(), ResourceStrings.BM()
            },
            StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var text = line;
            var colonIndex = text.LastIndexOf(':');
            if (colonIndex >= 0 && colonIndex < text.Length - 1)
            {
                text = text.Substring(colonIndex + 1).Trim();
            }

            foreach (Match match in Regex.Matches(text, ResourceStrings.kR(), RegexOptions.CultureInvariant))
            {
                var candidate = match.Value;
                if (!ignoredWords.Contains(candidate) && LooksLikeSid(candidate))
                {
                    AddLocalCandidate(results, candidate);
                }
            }
        }

        return results.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns default service names chosen by keywords found in the container's image and name:
    /// each keyword adds two names. When no keyword matches, three fallback names are returned, so
    /// the result is never empty.
    /// </summary>
    private static IEnumerable<string> DefaultServiceNamesFor(string? description)
    {
        var results = new List<string>();
        var text = (description ?? string.Empty).Trim();
        if (text.Contains(ResourceStrings.kr(), StringComparison.OrdinalIgnoreCase))
        {
            results.Add(ResourceStrings.kS());
            results.Add(ResourceStrings.ks());
        }

        if (text.Contains(ResourceStrings.kT(), StringComparison.OrdinalIgnoreCase))
        {
            results.Add(ResourceStrings.kt());
            results.Add(ResourceStrings.kU());
        }

        if (text.Contains(ResourceStrings.ku(), StringComparison.OrdinalIgnoreCase))
        {
            results.Add(ResourceStrings.kV());
            results.Add(ResourceStrings.kv());
        }

        if (results.Count == 0)
        {
            results.Add(ResourceStrings.kS());
            results.Add(ResourceStrings.kt());
            results.Add(ResourceStrings.kV());
        }

        return results.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reports whether a TCP connection to host and port opens within the timeout. The token
    /// cancels ConnectAsync when the time runs out, and any exception, including that cancellation
    /// or a DNS failure, yields false.
    /// </summary>
    internal static async Task<bool> IsTcpListeningAsync(string host, int port, int timeoutMilliseconds)
    {
        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cancellationTokenSource.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Signature for the async merge: host, port, SID, service name, home path, container name and
    /// Windows service name. Unlike BuildLocalDatabaseServiceSignature it ignores display name and
    /// home name, so a probe node and a service node on the same host and port still differ when
    /// only one carries a Windows service name.
    /// </summary>
    private static string BuildDiscoveredNodeSignature(DataSourceNode node)
    {
        node.Properties.TryGetValue(ResourceStrings.Kh(), out var host);
        node.Properties.TryGetValue(ResourceStrings.Ki(), out var port);
        node.Properties.TryGetValue(ResourceStrings.Kj(), out var sid);
        node.Properties.TryGetValue(ResourceStrings.KK(), out var service);
        node.Properties.TryGetValue(ResourceStrings.Km(), out var homePath);
        node.Properties.TryGetValue(ResourceStrings.kW(), out var containerName);
        node.Properties.TryGetValue(ResourceStrings.Kk(), out var windowsService);
        var separator = ResourceStrings.hV();

        return $"{host}{separator}{port}{separator}{sid}{separator}{service}{separator}{homePath}{separator}{containerName}{separator}{windowsService}";
    }

    /// <summary>
    /// Lazily runs a tool from the system directory with a resource argument and a 3-second limit,
    /// blocking until it ends, then yields a record for each match of a resource pattern whose
    /// named group passes the service candidate test. The tool runs only when the sequence is
    /// enumerated. Records carry the name as display name, a state and nothing else.
    /// </summary>
    private static IEnumerable<ServiceEntry> EnumerateServicesFromServiceControl()
    {
        var toolPath = Path.Combine(Environment.SystemDirectory, ResourceStrings.Vs());
        if (!File.Exists(toolPath))
        {
            yield break;
        }

        (int ExitCode, string Output, string Error) result;
        try
        {
            result = RunProcessAsync(toolPath, ResourceStrings.VT(), 3000).GetAwaiter().GetResult();
        }
        catch
        {
            // A start failure is turned into an exit code of -1 so the check below ends the
            // sequence with no records.
            result = (-1, string.Empty, string.Empty);
        }

        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
        {
            yield break;
        }

        // Singleline lets '.' cross line breaks, so one match can span the multi-line block the
        // tool prints per service.
        foreach (Match match in Regex.Matches(result.Output, ResourceStrings.Vt(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant))
        {
            var name = (match.Groups[ResourceStrings.IH()].Value ?? string.Empty).Trim();
            if (!IsOracleServiceCandidate(name, name, string.Empty))
            {
                continue;
            }

            var state = (match.Groups[ResourceStrings.VU()].Value ?? string.Empty).Trim();
            yield return new ServiceEntry(name, name, state, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Starts a process with redirected output and error and returns its exit code and both texts.
    /// Both streams begin reading before the wait, so a child that fills one pipe cannot block
    /// while waiting for a reader. On timeout the whole process tree is killed and the result is -1
    /// with a resource message; exceptions from Start reach the caller.
    /// </summary>
    private static async Task<(int ExitCode, string Output, string Error)> RunProcessAsync(string fileName, string arguments, int timeoutMilliseconds)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process.Start();
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
        try
        {
            // WaitForExitAsync throws OperationCanceledException when the token fires, which is
            // the only timeout path handled here.
            await process.WaitForExitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            // The pending read tasks are abandoned on timeout; disposing the process releases the
            // pipes.
            return (-1, string.Empty, ResourceStrings.Vu());
        }

        // The exit code is read before awaiting the streams; both streams finish once the process
        // has exited and closed them.
        var exitCode = process.ExitCode;
        var stdOut = await stdoutTask.ConfigureAwait(false);
        var stdErr = await stderrTask.ConfigureAwait(false);
        return (exitCode, stdOut, stdErr);
    }

    /// <summary>
    /// Adds one ODBC node per value under a resource-named data-source key in the given hive and
    /// view. Each value's name is the data source name and its data the driver name. A per-source
    /// subkey supplies an optional file path (first non-null of three values) and folder, which
    /// decide whether the data source is file-based and what connection string it gets.
    /// </summary>
    private static void AddOdbcNodes(RegistryHive hive, RegistryView view, string label, List<DataSourceNode> results)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var dataSourcesKey = baseKey.OpenSubKey(ResourceStrings.kw());
        if (dataSourcesKey == null)
        {
            return;
        }

        foreach (var dataSourceName in dataSourcesKey.GetValueNames())
        {
            // A value with null data gets a resource default as driver name, which ClassifyDriver
            // then classifies like any other name.
            var driverName = dataSourcesKey.GetValue(dataSourceName)?.ToString() ?? ResourceStrings.ag();
            var type = ClassifyDriver(driverName);
            // The per-source subkey may be missing; the null-conditional reads then leave the file
            // and folder paths empty.
            using var dataSourceKey = baseKey.OpenSubKey(ResourceStrings.kX() + dataSourceName);
            var filePath = dataSourceKey?.GetValue(ResourceStrings.kx())?.ToString()
                ?? dataSourceKey?.GetValue(ResourceStrings.kY())?.ToString()
                ?? dataSourceKey?.GetValue(ResourceStrings.Ct())?.ToString()
                ?? string.Empty;
            var folderPath = dataSourceKey?.GetValue(ResourceStrings.ky())?.ToString() ?? string.Empty;
            // Each file category is true when either the driver name or the file path's extension
            // matches; a text source may also be recognized by the folder's extension.
            bool isDatabaseFile = IsDatabaseFileDriver(driverName) || HasDatabaseFileExtension(filePath);
            bool isWorkbook = IsWorkbookDriver(driverName) || HasWorkbookExtension(filePath);
            bool isTextFile = IsTextFileDriver(driverName) || HasTextFileExtension(filePath) || HasTextFileExtension(folderPath);
            // Non-short-circuit | is used, but all three operands are already computed bools, so
            // the result is the same as with ||.
            bool isFileBased = isDatabaseFile | isWorkbook | isTextFile;
            var description = isFileBased && !string.IsNullOrWhiteSpace(filePath)
                ? ResourceStrings.kZ() + driverName + ResourceStrings.kz() + filePath
                : ResourceStrings.kZ() + driverName;
            // Default connection string refers to the data source by name; it is replaced below
            // only for file-based sources that have a usable path.
            var connectionString = ResourceStrings.LA() + dataSourceName + ResourceStrings.JX();

            if (isFileBased)
            {
                // Text sources use the file path, or the folder when the file path is blank; with
                // neither, the name-based default stays.
                if (isTextFile)
                {
                    var textPath = !string.IsNullOrWhiteSpace(filePath) ? filePath : folderPath;
                    if (!string.IsNullOrWhiteSpace(textPath))
                    {
                        connectionString = $"{ResourceStrings.La()}{WrapDriverName(driverName)}{ResourceStrings.LB()}{textPath}{ResourceStrings.JX()}";
                    }
                }
                else if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // Workbook sources end with the same suffix as the default, database files
                    // with a different resource suffix; a file-based source without a file path
                    // keeps the name-based string.
                    connectionString = !isDatabaseFile
                        ? $"{ResourceStrings.La()}{WrapDriverName(driverName)}{ResourceStrings.LB()}{filePath}{ResourceStrings.JX()}"
                        : $"{ResourceStrings.La()}{WrapDriverName(driverName)}{ResourceStrings.LB()}{filePath}{ResourceStrings.Lb()}";
                }
            }

            var node = new DataSourceNode
            {
                DisplayName = dataSourceName,
                Type = type,
                Kind = string.Empty,
                Subtitle = $"{label}{ResourceStrings.dB()}{view}{ResourceStrings.De()}",
                Description = description,
                ConnectionString = connectionString
            };
            // Driver, hive and view are always stored; the file and folder path properties are
            // added only when non-blank.
            node.Properties[ResourceStrings.LC()] = driverName;
            node.Properties[ResourceStrings.Lc()] = hive.ToString();
            node.Properties[ResourceStrings.LD()] = view.ToString();
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                node.Properties[ResourceStrings.kY()] = filePath;
                if (isWorkbook)
                {
                    node.Properties[ResourceStrings.Ld()] = filePath;
                }
            }

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                node.Properties[ResourceStrings.ky()] = folderPath;
            }

            results.Add(node);
        }
    }

    /// <summary>
    /// Adds one OleDB node per value name under a resource-named provider key of the local machine
    /// hive in the given view. One provider name, compared case-insensitively, gets a fixed
    /// resource connection string; every other name is placed between a resource prefix and suffix.
    /// </summary>
    private static void AddOleDbNodes(RegistryView view, List<DataSourceNode> results)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var providersKey = baseKey.OpenSubKey(ResourceStrings.LE());
        if (providersKey == null)
        {
            return;
        }

        foreach (var name in providersKey.GetValueNames())
        {
            var node = new DataSourceNode
            {
                DisplayName = name,
                Type = DataSourceType.OleDb,
                Kind = string.Empty,
                Subtitle = $"{ResourceStrings.Le()}{view}{ResourceStrings.De()}",
                Description = ResourceStrings.LF(),
                ConnectionString = name.Equals(ResourceStrings.Lf(), StringComparison.OrdinalIgnoreCase)
                    ? ResourceStrings.LH()
                    : ResourceStrings.LG() + name + ResourceStrings.Lg()
            };
            results.Add(node);
        }
    }

    /// <summary>
    /// Reads home entries from the subkeys of a resource-named key in the given view. Each subkey
    /// becomes a HomeEntry whose name falls back to the subkey name, whose path and TnsAdmin go
    /// through NormalizePath, and whose SID is trimmed. A subkey with blank name, path and SID is
    /// skipped.
    /// </summary>
    private static void AddRegistryHomes(RegistryView view, List<HomeEntry> homes)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var homesKey = baseKey.OpenSubKey(ResourceStrings.Lh());
        if (homesKey == null)
        {
            return;
        }

        foreach (var subKeyName in homesKey.GetSubKeyNames())
        {
            var keyName = subKeyName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(keyName))
            {
                continue;
            }

            using var homeKey = homesKey.OpenSubKey(keyName);
            if (homeKey == null)
            {
                continue;
            }

            // The subkey name is the default only when the name value is missing; a present but
            // whitespace value yields a blank HomeName.
            var homeName = (homeKey.GetValue(ResourceStrings.LI())?.ToString() ?? keyName).Trim();
            var homePath = NormalizePath(homeKey.GetValue(ResourceStrings.kG())?.ToString());
            var tnsAdmin = NormalizePath(homeKey.GetValue(ResourceStrings.Li())?.ToString());
            var sid = (homeKey.GetValue(ResourceStrings.LJ())?.ToString() ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(homeName) && string.IsNullOrWhiteSpace(homePath) && string.IsNullOrWhiteSpace(sid))
            {
                continue;
            }

            homes.Add(new HomeEntry(keyName, homeName, homePath, tnsAdmin, sid));
        }
    }

    /// <summary>
    /// Scans every subkey of a resource-named services key in the given view and keeps those
    /// passing the candidate test on name, display name and image path. State is always empty for
    /// these records, which the merge in DiscoverWindowsServices uses to rank them last.
    /// </summary>
    private static void AddRegistryServices(RegistryView view, List<ServiceEntry> services)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        using var servicesKey = baseKey.OpenSubKey(ResourceStrings.Lj());
        if (servicesKey == null)
        {
            return;
        }

        foreach (var serviceName in servicesKey.GetSubKeyNames())
        {
            using var serviceKey = servicesKey.OpenSubKey(serviceName);
            if (serviceKey == null)
            {
                continue;
            }

            var displayName = (serviceKey.GetValue(ResourceStrings.jP())?.ToString() ?? string.Empty).Trim();
            var pathName = (serviceKey.GetValue(ResourceStrings.jr())?.ToString() ?? string.Empty).Trim();
            var logOnAs = (serviceKey.GetValue(ResourceStrings.jS())?.ToString() ?? string.Empty).Trim();
            if (!IsOracleServiceCandidate(serviceName, displayName, pathName))
            {
                continue;
            }

            services.Add(new ServiceEntry(serviceName, displayName, string.Empty, logOnAs, pathName));
        }
    }

    /// <summary>
    /// Adds a candidate once, compared case-insensitively on the full string; blank candidates are
    /// ignored.
    /// </summary>
    private static void AddToolCandidate(string candidate, HashSet<string> seenDirectories, List<string> candidates)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return;
        }

        if (seenDirectories.Add(candidate))
        {
            candidates.Add(candidate);
        }
    }

    /// <summary>
    /// Registers a folder as a home when its normalized path exists, passes LooksLikeOracleHome and
    /// has not been seen. HomeName is the folder's last segment; KeyName is the given prefix, a
    /// resource separator and that name; TnsAdmin is the network configuration subfolder only if it
    /// exists; Sid stays empty.
    /// </summary>
    private static void AddHomeCandidate(string? rawPath, string keyPrefix, HashSet<string> seenHomePaths, List<HomeEntry> homes)
    {
        var homePath = NormalizeHomeCandidate(rawPath);
        if (string.IsNullOrWhiteSpace(homePath) || !Directory.Exists(homePath))
        {
            return;
        }

        if (!LooksLikeOracleHome(homePath))
        {
            return;
        }

        if (!seenHomePaths.Add(homePath))
        {
            return;
        }

        // Separators are trimmed first so that Path.GetFileName returns the last folder name
        // rather than an empty string.
        var homeName = Path.GetFileName(homePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var networkAdminPath = Path.Combine(homePath, ResourceStrings.jx(), ResourceStrings.jY());
        var tnsAdmin = Directory.Exists(networkAdminPath) ? networkAdminPath : string.Empty;
        homes.Add(new HomeEntry(keyPrefix + ResourceStrings.jj() + homeName, homeName, homePath, tnsAdmin, string.Empty));
    }

    /// <summary>
    /// Resolves a tool path: a path already ending with the file name is used as-is, otherwise the
    /// tool subfolder and file name are appended. Only existing files are added, each once,
    /// compared case-insensitively.
    /// </summary>
    private static void AddToolFile(string? path, string fileName, HashSet<string> seenFiles, List<string> files)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (!path.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
        {
            path = Path.Combine(path, ResourceStrings.CN(), fileName);
        }

        if (!File.Exists(path))
        {
            return;
        }

        if (seenFiles.Add(path))
        {
            files.Add(path);
        }
    }

    /// <summary>
    /// A home found in the registry or on disk. KeyName is the registry subkey name or a prefixed
    /// folder name; HomePath and TnsAdmin are normalized paths; Sid is non-empty only when the
    /// registry supplied one.
    /// </summary>
    private sealed record HomeEntry(
        string KeyName,
        string HomeName,
        string HomePath,
        string TnsAdmin,
        string Sid);

    /// <summary>
    /// One Windows service candidate. Fields are trimmed strings and may be empty: registry records
    /// have no State, tool records carry only Name, DisplayName and State.
    /// </summary>
    private sealed record ServiceEntry(
        string Name,
        string DisplayName,
        string State,
        string LogOnAs,
        string PathName);
}
