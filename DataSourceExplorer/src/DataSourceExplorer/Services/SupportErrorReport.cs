/*
 * Describes an error report, strips secrets from text, and delivers a report by HTTP POST to a
 * configured endpoint or as a mailto draft. Redaction is a separate call: the transport sends the
 * report's fields exactly as they were set. Both delivery paths report expected failures through
 * SupportTransportResult: missing settings, non-success status, timeout or cancellation, or a link
 * the shell cannot open.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using DataSourceExplorer.Configuration;

namespace DataSourceExplorer.Services;

/// <summary>An error report as it is sent to support or saved as pending (JSON).</summary>
public sealed class SupportErrorReport
{
    public string ReportId { get; set; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; set; }
    public string ApplicationVersion { get; set; } = string.Empty;
    public string UiCulture { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public string Framework { get; set; } = string.Empty;
    public string ProcessArchitecture { get; set; } = string.Empty;
    public string Context { get; set; } = string.Empty;
    public bool IsFatal { get; set; }
    public string ExceptionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public string InnerException { get; set; } = string.Empty;
    public string RecentLogExcerpt { get; set; } = string.Empty;
    public string ContactEmail { get; set; } = string.Empty;
    public string UserComment { get; set; } = string.Empty;
    /// <summary>
    /// Created with a case-insensitive comparer, so keys added in code that differ only in case
    /// name one entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Removes secrets from text that leaves the machine: connection-string passwords, keys and tokens,
/// bearer tokens and credentials in URLs; then caps the length.
/// </summary>
public static class SensitiveDataRedactor
{
    /// <summary>
    /// A key name, then "=" or ":", then a double-quoted, single-quoted or bare value ending at
    /// ";", "&amp;", whitespace or a comma. The key keeps its case and the value becomes "***":
    /// "Password=abc;" gives "Password=***;" and "pwd: 'x y'" gives "pwd=***".
    /// </summary>
    private static readonly Regex SecretPairs = new(@"(?i)\b(password|pwd|secret|client_?secret|token|access_?token|api_?key|access_?key|secret_?access_?key|account_?key|shared_?access_?signature|sig)\s*[=:]\s*(""[^""]*""|'[^']*'|[^;&\s,]+)", RegexOptions.Compiled);
    private static readonly Regex Bearer = new(@"(?i)\bbearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.Compiled);
    private static readonly Regex UriCredentials = new(@"(?i)\b([a-z][a-z0-9+.\-]*://)[^:/@\s]+:[^@/\s]+@", RegexOptions.Compiled);

    public static string Redact(string? text, int maxLength)
    {
        // Empty or null input returns empty before maxLength is looked at.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var redacted = SecretPairs.Replace(text, "$1=***");
        redacted = Bearer.Replace(redacted, "Bearer ***");
        redacted = UriCredentials.Replace(redacted, "$1***:***@");
        // The cut comes after redaction, so it cannot split a secret before the patterns see it.
        // maxLength must not be negative, because the range slice would throw.
        return redacted.Length <= maxLength ? redacted : redacted[..maxLength];
    }
}

/// <summary>
/// ServerReportId stays empty on failure and when the endpoint names no reference.
/// </summary>
public sealed record SupportTransportResult(bool Success, string ServerReportId, string Message);

/// <summary>Sends a report to the support endpoint, or opens an e-mail draft to support with it.</summary>
public static class SupportErrorTransport
{
    /// <summary>
    /// One client serves every send; each call limits its time with its own token rather than the
    /// client's timeout.
    /// </summary>
    private static readonly HttpClient Client = new();

    /// <summary>POSTs the report as JSON; the endpoint's reply may name its own reference ("reportId").</summary>
    public static async Task<SupportTransportResult> SendToEndpointAsync(SupportSettings settings, SupportErrorReport report, CancellationToken cancellationToken = default)
    {
        // A missing or relative endpoint fails here without any network traffic.
        if (!Uri.TryCreate(settings.ErrorReportEndpoint, UriKind.Absolute, out var endpoint))
            return new SupportTransportResult(false, string.Empty, "No error report endpoint is configured.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Four times the connectivity timeout, but at least five seconds: 10 gives 40 seconds, and
        // 1 gives 5. Because the source is linked, the caller's token also stops the send.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, settings.ConnectivityTimeoutSeconds * 4)));
        try
        {
            using var response = await Client.PostAsJsonAsync(endpoint, report, timeout.Token).ConfigureAwait(false);
            // A non-success status is returned with its code and reason, and the body is not read.
            if (!response.IsSuccessStatusCode)
                return new SupportTransportResult(false, string.Empty, $"The endpoint answered {(int)response.StatusCode} {response.ReasonPhrase}.");

            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            var serverId = string.Empty;
            // A reply that is not JSON still counts as sent, just without a server reference.
            try
            {
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("reportId", out var id))
                    serverId = id.GetString() ?? string.Empty;
            }
            catch (JsonException)
            {
            }

            return new SupportTransportResult(true, serverId, "Sent.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return new SupportTransportResult(false, string.Empty, ex.Message);
        }
    }

    /// <summary>Opens a mailto: draft to the support address with the report as its body.</summary>
    public static SupportTransportResult OpenSupportEmailDraft(SupportSettings settings, SupportErrorReport report)
    {
        // Without an address, nothing is started.
        if (string.IsNullOrWhiteSpace(settings.SupportEmailAddress))
            return new SupportTransportResult(false, string.Empty, "No support e-mail address is configured.");

        var subject = $"{CompanyBranding.DataSourceExplorer} error report {report.ReportId}";
        // The cut below keeps the first 1800 characters, so the log excerpt, being last, is lost
        // first. The cut is made before escaping, so the URL itself can be longer.
        var body = $"{report.ExceptionType}: {report.Message}\n\n{report.UserComment}\n\n{report.StackTrace}\n\n{report.RecentLogExcerpt}";
        // Mail clients take only so much in a URL, so the body is cut to a length they accept.
        var url = $"mailto:{settings.SupportEmailAddress.Trim()}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body.Length > 1800 ? body[..1800] : body)}";
        try
        {
            // Shell execution hands the mailto link to the system's registered handler; a failure
            // to start it comes back as an unsuccessful result.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return new SupportTransportResult(true, string.Empty, "The e-mail draft was opened.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new SupportTransportResult(false, string.Empty, ex.Message);
        }
    }
}
