/*
 * Shows a captured error report and lets the user add an optional contact email and comment and
 * choose whether to include recent logs before sending. Pressing Send validates the email, redacts
 * the user's text, writes it into the report passed in, and then either posts the report to the
 * support endpoint or opens an email draft. Which of the two is used comes from a connectivity
 * result fixed at construction. The caller reads SendAttempted, SendSucceeded and DialogResult
 * after the dialog closes, and can retry with the updated ReportForRetry.
 */
using DataSourceExplorer.Configuration;
using DataSourceExplorer.Services;
using System.Net.Mail;
using System.Text;
using System.Windows;

namespace DataSourceExplorer.Views;

public partial class ErrorReportPromptWindow : Window
{
    private readonly SupportSettings _settings;
    private readonly SupportConnectivityResult _connectivity;
    /// <summary>
    /// Keeps the untouched log excerpt, because a send with logs unchecked blanks the report's
    /// excerpt and a later retry with logs checked must restore it.
    /// </summary>
    private readonly string _originalLogExcerpt;
    public bool SendAttempted { get; private set; }
    public bool SendSucceeded { get; private set; }
    /// <summary>
    /// The same instance the caller passed in: each send attempt writes the email, comment, log
    /// excerpt and metadata into it, so it always reflects the last attempt.
    /// </summary>
    public SupportErrorReport ReportForRetry { get; }

    public ErrorReportPromptWindow(SupportErrorReport report, SupportSettings settings, SupportConnectivityResult connectivity)
    {
        InitializeComponent();
        ReportForRetry = report;
        _settings = settings;
        _connectivity = connectivity;
        _originalLogExcerpt = report.RecentLogExcerpt;
        IncludeLogsCheckBox.IsChecked = settings.IncludeRecentLogsByDefault;
        ErrorSummaryText.Text = $"{report.ExceptionType}: {report.Message}";
        // Connectivity is not checked again on Send, so the label and the transport chosen there
        // always agree.
        ConnectivityText.Text = connectivity.ErrorEndpointReachable
            ? LocalizationManager.Instance["SupportErrorConnectivityAutomatic"]
            : LocalizationManager.Instance["SupportErrorConnectivityEmailFallback"];
        SendButton.Content = connectivity.ErrorEndpointReachable
            ? LocalizationManager.Instance["SupportErrorSend"]
            : LocalizationManager.Instance["SupportErrorEmailFallback"];
        DetailsTextBox.Text = BuildDetails(report);
    }

    /// <summary>
    /// Inputs are locked for the duration of an attempt and unlocked on both the failure result and
    /// the exception path, so the user can edit and retry.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // A rejected email returns before SendAttempted is set, so the flags stay unchanged.
        if (!ValidateContactEmail()) return;
        SendAttempted = true;
        SendButton.IsEnabled = false;
        IncludeLogsCheckBox.IsEnabled = false;
        ContactEmailTextBox.IsEnabled = false;
        CommentTextBox.IsEnabled = false;
        SendStatusText.Text = LocalizationManager.Instance["SupportErrorSending"];
        try
        {
            ReportForRetry.ContactEmail = SensitiveDataRedactor.Redact(ContactEmailTextBox.Text?.Trim(), 500);
            ReportForRetry.UserComment = SensitiveDataRedactor.Redact(CommentTextBox.Text?.Trim(), 4000);
            var includeLogs = IncludeLogsCheckBox.IsChecked == true;
            // With logs unchecked the excerpt becomes empty, so the metadata below records "false"
            // and "0".
            ReportForRetry.RecentLogExcerpt = includeLogs ? _originalLogExcerpt : string.Empty;
            ReportForRetry.Metadata["recentLogIncluded"] = includeLogs ? "true" : "false";
            // Invariant culture keeps the character count in plain digits whatever the UI culture
            // is.
            ReportForRetry.Metadata["recentLogCharacters"] = ReportForRetry.RecentLogExcerpt.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var result = _connectivity.ErrorEndpointReachable
                ? await SupportErrorTransport.SendToEndpointAsync(_settings, ReportForRetry)
                : SupportErrorTransport.OpenSupportEmailDraft(_settings, ReportForRetry);
            if (result.Success)
            {
                SendSucceeded = true;
                // Prefers the server's ID and falls back to the locally generated ReportId when
                // the server returned none or whitespace.
                var reference = string.IsNullOrWhiteSpace(result.ServerReportId) ? ReportForRetry.ReportId : result.ServerReportId;
                MessageBox.Show(this, string.Format(LocalizationManager.Instance["SupportErrorSentFmt"], reference), LocalizationManager.Instance["SupportErrorWindowTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                SendStatusText.Text = string.Format(LocalizationManager.Instance["SupportErrorSendFailedFmt"], result.Message);
                SendButton.IsEnabled = true;
                IncludeLogsCheckBox.IsEnabled = true;
                ContactEmailTextBox.IsEnabled = true;
                CommentTextBox.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            SendStatusText.Text = string.Format(LocalizationManager.Instance["SupportErrorSendFailedFmt"], ex.Message);
            SendButton.IsEnabled = true;
            IncludeLogsCheckBox.IsEnabled = true;
            ContactEmailTextBox.IsEnabled = true;
            CommentTextBox.IsEnabled = true;
        }
    }

    private void DontSend_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private bool ValidateContactEmail()
    {
        var email = ContactEmailTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(email)) return true;
        try
        {
            _ = new MailAddress(email);
            return true;
        }
        catch
        {
            MessageBox.Show(this, LocalizationManager.Instance["SupportErrorInvalidEmail"], LocalizationManager.Instance["SupportErrorWindowTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Builds the read-only details text: environment fields, a blank line, then the exception and
    /// stack trace, with the inner exception added after another blank line only when it is not
    /// blank. The timestamp uses the round-trip "O" format.
    /// </summary>
    private static string BuildDetails(SupportErrorReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Report ID: {report.ReportId}");
        sb.AppendLine($"UTC: {report.TimestampUtc:O}");
        sb.AppendLine($"Version: {report.ApplicationVersion}");
        sb.AppendLine($"Culture: {report.UiCulture}");
        sb.AppendLine($"OS: {report.OperatingSystem}");
        sb.AppendLine($"Framework: {report.Framework}");
        sb.AppendLine($"Architecture: {report.ProcessArchitecture}");
        sb.AppendLine($"Context: {report.Context}");
        sb.AppendLine();
        sb.AppendLine($"{report.ExceptionType}: {report.Message}");
        sb.AppendLine(report.StackTrace);
        if (!string.IsNullOrWhiteSpace(report.InnerException))
        {
            sb.AppendLine();
            sb.AppendLine(report.InnerException);
        }
        return sb.ToString();
    }
}
