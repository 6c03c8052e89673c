/*
 * Declares the small data types that MainViewModel nests: a refresh-interval choice with a display
 * label, a recent-workspace entry bound to an open command, and private immutable records for
 * discovery messages, host checks, address probes, connection probe requests and results, and
 * endpoint inspection. Each record is a positional record, so its values are fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DataSourceExplorer;

public sealed partial class MainViewModel
{
    public sealed partial class LocalEndpointRefreshIntervalOption
    {
        /// <summary>
        /// Defaults to empty, but Display is required, so every object initializer must still set
        /// it.
        /// </summary>
        private readonly string displayText = string.Empty;

        public int Seconds { get; init; }

        public required string Display
        {
            get => displayText;
            init => displayText = value;
        }

        /// <summary>
        /// Zero or negative seconds mean manual refresh: Seconds = 0 gives true, Seconds = 30 gives
        /// false.
        /// </summary>
        public bool IsManual => Seconds <= 0;
        /// <summary>
        /// Returning Display makes string conversion yield the label.
        /// </summary>
        public override string ToString() => Display;
    }

    public sealed class RecentWorkspaceItem
    {
        public required string FullPath { get; init; }
        public required string DisplayName { get; init; }
        public required System.Windows.Input.ICommand OpenCommand { get; init; }
        public string ToolTip => FullPath;
    }

    private sealed record DiscoveryMessage(
        string Level,
        string Message);

    /// <summary>
    /// The ping fields are nullable, so a result can carry no status or round-trip time.
    /// </summary>
    private sealed record HostCheckResult(
        bool IsLocalAlias,
        string MatchReason,
        IReadOnlyList<string> ResolvedAddresses,
        string NormalizedHost,
        bool PingAttempted,
        IPStatus? PingStatus,
        string PingDetail,
        long? RoundtripTime);

    private sealed record AddressProbeResult(
        bool Attempted,
        IPStatus? Status,
        string Detail,
        long? RoundtripTime);

    private sealed record ConnectionProbeRequest(
        DataSourceNodeViewModel Node,
        DataSourceType Type,
        string ConnectionString,
        bool AllowStatus,
        string ScopeTargetHost);

    private sealed record ConnectionTestResult(
        DataSourceNodeViewModel Node,
        string Status,
        string Detail);

    private sealed partial record EndpointInspection(
        bool InspectionSucceeded,
        bool IsListening,
        bool IsLoopbackOnly);
}
