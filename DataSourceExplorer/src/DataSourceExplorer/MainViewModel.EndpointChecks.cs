/*
 * Probes whether data source nodes are reachable and passes the outcomes to ApplyEndpointResults,
 * on the UI dispatcher when one exists. CheckEndpointsAsync lets only one batch run at a time
 * through refreshGate, and RunEndpointCheckAsync probes every pending request at once. Each probe
 * either runs the resolved connector's own connection test or parses a host and port, tries TCP on
 * each host alias and then falls back to a reachability inspection. On cancellation, a probe
 * returns the node's current status and detail instead of a new result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Services;

namespace DataSourceExplorer;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The connector test is bounded by refreshInterval; a null status and detail come back when no
    /// connector resolves for the type and connection string.
    /// </summary>
    private async Task<ConnectionTestResult> ProbeEndpointWithFallbackAsync(ConnectionProbeRequest request, CancellationToken cancellationToken)
    {
        IDataSourceConnector? connector = connectorRegistry.Resolve(request.Type, request.ConnectionString);
        if (connector == null)
        {
            return new ConnectionTestResult(request.Node, null, null);
        }

        try
        {
            // WaitAsync only stops the wait, raising TimeoutException after refreshInterval; the
            // connector's own task is not cancelled by it.
            bool connected = await connector.TestConnectionAsync(request.ConnectionString).WaitAsync(refreshInterval, cancellationToken).ConfigureAwait(false);
            return new ConnectionTestResult(request.Node, connected ? Localization.ResourceStrings.adI() : Localization.ResourceStrings.adh(), connected ? Localization.ResourceStrings.alc() : Localization.ResourceStrings.alC());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's token keeps the prior status; an
            // OperationCanceledException from elsewhere falls through to the general catch and is
            // logged as a failure.
            return new ConnectionTestResult(request.Node, request.Node.LocalEndpointStatus, request.Node.LocalEndpointStatusDetail);
        }
        catch (TimeoutException)
        {
            return new ConnectionTestResult(request.Node, Localization.ResourceStrings.adh(), Localization.ResourceStrings.alD());
        }
        catch (Exception ex)
        {
            // The node's display name and the exception message are logged before a failed result
            // is returned.
            AppLog.Warn(Localization.ResourceStrings.aae(), Localization.ResourceStrings.ald(), request.Node.DisplayName, ex.Message);
            return new ConnectionTestResult(request.Node, Localization.ResourceStrings.adh(), Localization.ResourceStrings.alC());
        }
    }

    /// <summary>Polls one node and returns the outcome.</summary>
    private async Task<ConnectionTestResult> ProbeEndpointAsync(ConnectionProbeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // Nodes that do not allow status get a null status and detail rather than a probe.
            if (!request.AllowStatus)
            {
                return new ConnectionTestResult(request.Node, null, null);
            }

            if (IsNetworkProbeType(request.Type))
            {
                return await ProbeEndpointWithFallbackAsync(request, cancellationToken).ConfigureAwait(false);
            }

            (string host, int port, string resourceName)? endpoint = ParseEndpointFromConnection(request.Type, request.ConnectionString, request.ScopeTargetHost);
            // A connection string with no parsable endpoint yields a null result, not a failure.
            if (endpoint == null)
            {
                return new ConnectionTestResult(request.Node, null, null);
            }

            string host = endpoint.Value.host;
            int port = endpoint.Value.port;
            // The first alias that accepts a TCP connection, with a timeout argument of 1200, ends
            // the probe as reachable; the remaining aliases are skipped.
            foreach (string alias in GetHostAliases(host))
            {
                if (await TestTcpConnectionAsync(alias, port, 1200, cancellationToken).ConfigureAwait(false))
                {
                    return new ConnectionTestResult(request.Node, Localization.ResourceStrings.adI(), Localization.ResourceStrings.alE());
                }
            }

            // The inspection uses the original host, not an alias, and its result picks one of
            // three outcomes: not listening, loopback only, or listening.
            EndpointInspection inspection = await ProbeHostReachabilityAsync(host, port, cancellationToken).ConfigureAwait(false);
            if (inspection.InspectionSucceeded)
            {
                if (!inspection.IsListening)
                {
                    return new ConnectionTestResult(request.Node, Localization.ResourceStrings.adh(), Localization.ResourceStrings.ale());
                }

                if (inspection.IsLoopbackOnly)
                {
                    return new ConnectionTestResult(request.Node, Localization.ResourceStrings.alF(), Localization.ResourceStrings.alf());
                }

                return new ConnectionTestResult(request.Node, Localization.ResourceStrings.alG(), Localization.ResourceStrings.alg());
            }

            // A failed inspection is reported the same way as a port that is not listening.
            return new ConnectionTestResult(request.Node, Localization.ResourceStrings.adh(), Localization.ResourceStrings.ale());
        }
        catch (OperationCanceledException)
        {
            return new ConnectionTestResult(request.Node, request.Node.LocalEndpointStatus, request.Node.LocalEndpointStatusDetail);
        }
        catch
        {
            // Any other failure also keeps the node's current status, so a faulty probe never
            // overwrites it.
            return new ConnectionTestResult(request.Node, request.Node.LocalEndpointStatus, request.Node.LocalEndpointStatusDetail);
        }
    }

    /// <summary>
    /// Checks one node outside a batch, building the request and applying the result on the
    /// dispatcher thread when the caller is elsewhere.
    /// </summary>
    private async Task CheckNodeEndpointAsync(DataSourceNodeViewModel node, CancellationToken cancellationToken)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        ConnectionProbeRequest? request;
        // Without an Application dispatcher, or when already on its thread, the request is built
        // inline.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            request = CreateEndpointCheck(node);
        }
        else
        {
            try
            {
                request = await dispatcher.InvokeAsync(() => CreateEndpointCheck(node), DispatcherPriority.Background, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        // A null request means there is nothing to check for this node.
        if (request == null)
        {
            return;
        }

        ConnectionTestResult result = await ProbeEndpointAsync(request, cancellationToken).ConfigureAwait(false);
        // After ConfigureAwait(false) the code may be on a pool thread, so thread access is
        // checked again before applying.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            ApplyEndpointResults(new[] { result }, DateTimeOffset.Now);
            return;
        }

        try
        {
            await dispatcher.InvokeAsync(() => ApplyEndpointResults(new[] { result }, DateTimeOffset.Now), DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The timestamp is taken before probing, so every result in a batch shares one check time.
    /// </summary>
    private async Task RunEndpointCheckAsync(CancellationToken cancellationToken)
    {
        DateTimeOffset timestamp = DateTimeOffset.Now;
        IReadOnlyList<ConnectionProbeRequest> requests = await CollectPendingChecksAsync(cancellationToken).ConfigureAwait(false);
        ConnectionTestResult[] results;
        // An empty batch still reaches ApplyEndpointResults, with an empty array.
        if (requests.Count == 0)
        {
            results = Array.Empty<ConnectionTestResult>();
        }
        else
        {
            try
            {
                results = await Task.WhenAll(requests.Select(request => ProbeEndpointAsync(request, cancellationToken))).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // If the batch fails or is cancelled, no results are applied at all.
                return;
            }
            catch
            {
                return;
            }
        }

        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            ApplyEndpointResults(results, timestamp);
            return;
        }

        try
        {
            await dispatcher.InvokeAsync(() => ApplyEndpointResults(results, timestamp), DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshLocalEndpointStatusesAsync()
    {
        // Runs with no cancellation token, so only the gate can skip this call.
        await CheckEndpointsAsync(default);
    }

    private async Task CheckEndpointsAsync(CancellationToken cancellationToken)
    {
        // A zero timeout makes the gate non-blocking: if a check is already running, this call
        // returns at once rather than queueing.
        if (!await refreshGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await RunEndpointCheckAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally keeps a failed run from blocking every later check.
            refreshGate.Release();
        }
    }
}
