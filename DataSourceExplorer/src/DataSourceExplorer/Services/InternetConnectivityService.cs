/*
 * Checks whether the support services can be reached before the app offers to send an error
 * report. CheckSupportConnectivityAsync first asks the OS whether any network is up. It then runs
 * two concurrent GET probes through CheckUrlAsync on one shared HttpClient. It combines the two
 * booleans into a SupportConnectivityResult, whose Detail text and CanOfferSend flag sum up the
 * outcome.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

public static class InternetConnectivityService
{
    private static readonly HttpClient SupportHttpClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = true,
    })
    {
        // The client-wide timeout is turned off because each probe sets its own deadline through a
        // linked cancellation token.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    public static async Task<SupportConnectivityResult> CheckSupportConnectivityAsync(
        SupportSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return new SupportConnectivityResult(
                NetworkAvailable: false,
                SupportSiteReachable: false,
                ErrorEndpointReachable: false,
                Detail: "No internet connection is available.");
        }

        // A setting of zero makes the deadline pass at once, so both probes report false.
        var timeout = TimeSpan.FromSeconds(settings.ConnectivityTimeoutSeconds);
        // WhenAll keeps the order of its tasks, so checks[0] is the error endpoint and checks[1]
        // is the support site.
        var checks = await Task.WhenAll(
            CheckUrlAsync(settings.ErrorReportEndpoint, requireSuccessStatus: true, timeout, cancellationToken),
            CheckUrlAsync(settings.SupportSiteUrl, requireSuccessStatus: false, timeout, cancellationToken)).ConfigureAwait(false);

        var errorEndpointReachable = checks[0];
        // A successful error endpoint counts as reaching the support site, even if the support
        // site's own probe failed.
        var supportSiteReachable = checks[1] || errorEndpointReachable;
        if (errorEndpointReachable)
        {
            return new SupportConnectivityResult(
                NetworkAvailable: true,
                SupportSiteReachable: true,
                ErrorEndpointReachable: true,
                Detail: "Support and error-report endpoints responded.");
        }

        return new SupportConnectivityResult(
            NetworkAvailable: true,
            SupportSiteReachable: supportSiteReachable,
            ErrorEndpointReachable: false,
            Detail: supportSiteReachable
                ? "The support site responded, but the error-report endpoint did not."
                : "Neither the support site nor the error-report endpoint responded.");
    }

    private static async Task<bool> CheckUrlAsync(
        string url,
        bool requireSuccessStatus,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        // The error endpoint must use HTTPS unless it points at a loopback address; plain HTTP to
        // any other host is reported unreachable without sending a request.
        if (requireSuccessStatus && uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            return false;
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd($"SQL-Data-Source-Integration/{BuildMetadata.ApplicationVersion}");
            using var response = await SupportHttpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token).ConfigureAwait(false);
            // For the support site, any HTTP response, even 404 or 500, counts as reachable; the
            // error endpoint needs a 2xx status.
            return requireSuccessStatus ? response.IsSuccessStatusCode : true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }
}

public sealed record SupportConnectivityResult(
    bool NetworkAvailable,
    bool SupportSiteReachable,
    bool ErrorEndpointReachable,
    string Detail)
{
    /// <summary>
    /// Either endpoint is enough to offer sending; the no-network result sets all three flags
    /// false, so it never qualifies.
    /// </summary>
    public bool CanOfferSend => NetworkAvailable && (ErrorEndpointReachable || SupportSiteReachable);
}
