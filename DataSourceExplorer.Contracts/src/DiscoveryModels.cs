/*
 * Holds the inputs for discovery: a DiscoveryRequest pairs a TargetKind with a target string and
 * parameters keyed case-insensitively. TargetKindOption and LanguageOption are list items whose
 * ToString returns their Display text.
 */
using System.Collections.Generic;

namespace DataSourceExplorer {
    /// <summary>
    /// LocalMachine is 0 and the rest count up; each alias shares its target's value, so Directory
    /// == FolderScan is true and ToString may show either name.
    /// </summary>
    public enum TargetKind
    {
        LocalMachine, FolderScan, Azure, Aws, HostOrIp, Custom, EnvironmentVariables,
        Access, Auto, Domain, Excel, File, IPv4Network, RemoteSqlServer, Server, SqlServerInstance, Ssis, Tableau, WindowsServer,

        // Other names the desktop app and its discovery providers use for the kinds above.
        Local = LocalMachine, DetectLocal = LocalMachine, Directory = FolderScan, FileSystem = FolderScan,
        Host = HostOrIp, HostFirst = HostOrIp, Ip = HostOrIp, Target = HostOrIp
    }

    public sealed class DiscoveryRequest
    {
        public required TargetKind Kind { get; init; }
        public required string Target { get; init; }     // URL/Hostname/Path/IP
        /// <summary>
        /// OrdinalIgnoreCase makes "Port" and "port" the same key.
        /// </summary>
        public Dictionary<string, string> Parameters { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    }
    
    public sealed class TargetKindOption
    {
        public TargetKind Kind { get; init; }
        public TargetKind Value => Kind;
        public required string Display { get; init; }     
        public override string ToString() => Display;
    }
    
    public sealed class LanguageOption
    {
        public required string Culture { get; init; }     // "de-DE"/"en-US"
        public required string Display { get; init; }     // "Deutsch (Deutschland)"
        public override string ToString() => Display;
    }       
}
