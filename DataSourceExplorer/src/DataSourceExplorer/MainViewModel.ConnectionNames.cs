/*
 * Builds candidate lookup names from a raw connection name, adding forms with a trailing :TABLE,
 * :VIEW or :SYSTEM suffix removed for ODBC sources, and declares small records for endpoint status
 * counts and process output.
 */
using DataSourceExplorer.Engine;
using System.Collections;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Management;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Markdig;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    private sealed partial record EndpointInspection;

    private sealed record EndpointStatusSummary(string Label, int Reachable, int LocalOnly, int Blocked, int Offline, int Pending, int MonitoredCount);

    /// <summary>
    /// Init-only properties fix the result once it is built, and both output strings default to
    /// empty, so readers need no null check.
    /// </summary>
    private sealed class ProcessResult
    {
        public int ExitCode { get; init; }

        public string StdOut { get; init; } = string.Empty;

        public string StdErr { get; init; } = string.Empty;
    }

    /// <summary>
    /// Lazy iterator that always yields raw first, with later steps running only while the caller
    /// keeps enumerating; only the first matching suffix is stripped, so an ODBC name Sales:VIEW
    /// gives Sales:VIEW, its name parts, then the parts of Sales.
    /// </summary>
    private static IEnumerable<string> EnumerateConnectionLines(DataSourceType dataSourceType, string raw)
    {
        yield return raw;

        if (dataSourceType != DataSourceType.Odbc)
        {
            yield break;
        }

        foreach (var alias in EnumerateNameParts(raw))
        {
            yield return alias;
        }

        // The length check skips a name that is only the suffix, which would otherwise strip to
        // nothing.
        if (raw.EndsWith(":TABLE", StringComparison.OrdinalIgnoreCase) && raw.Length > ":TABLE".Length)
        {
            foreach (var alias in EnumerateNameParts(raw[..^":TABLE".Length]))
            {
                yield return alias;
            }

            yield break;
        }

        if (raw.EndsWith(":VIEW", StringComparison.OrdinalIgnoreCase) && raw.Length > ":VIEW".Length)
        {
            foreach (var alias in EnumerateNameParts(raw[..^":VIEW".Length]))
            {
                yield return alias;
            }

            yield break;
        }

        if (raw.EndsWith(":SYSTEM", StringComparison.OrdinalIgnoreCase) && raw.Length > ":SYSTEM".Length)
        {
            foreach (var alias in EnumerateNameParts(raw[..^":SYSTEM".Length]))
            {
                yield return alias;
            }
        }
    }

    private static IEnumerable<string> EnumerateNameParts(string name)
    {
        // Null, empty or whitespace names produce no candidates.
        if (string.IsNullOrWhiteSpace(name))
        {
            yield break;
        }

        yield return name;
        yield return name + "";
        yield return "" + name + "";
        yield return "" + name + "";
    }
}
