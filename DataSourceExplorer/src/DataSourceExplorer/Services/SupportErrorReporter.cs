/*
 * Turns exceptions into redacted support reports and then either shows them, lets the user send
 * them through a prompt window, or writes them as JSON files under a per-user pending folder.
 * ShowErrorAndOfferAsync runs one error at a time through a one-slot semaphore, drops repeats seen
 * within 30 seconds, then branches on the settings and on the connectivity result.
 * OfferPendingReportsAsync later sends up to 20 of the oldest pending files and deletes each file
 * whose send succeeds. Every dialog goes through ShowMessageBox, which picks its owner window with
 * ResolveContextWindow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DataSourceExplorer.Configuration;
using DataSourceExplorer.Views;

namespace DataSourceExplorer.Services;

/// <summary>
/// Captures unhandled application errors, builds a redacted support report, and sends it to the support endpoint if enabled.
/// If sending is disabled, unavailable, or fails, the report is stored locally so the user’s error context is not lost.
/// </summary>
public sealed class SupportErrorReporter
{
    /// <summary>
    /// The only instance, since the constructor is private.
    /// </summary>
    public static SupportErrorReporter Instance { get; } = new();

    /// <summary>
    /// Lets only one error flow run at a time in ShowErrorAndOfferAsync, which also keeps the two
    /// duplicate-tracking fields below consistent.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Signature and time of the last report that was not suppressed; MinValue makes the first
    /// comparison always exceed the 30-second window.
    /// </summary>
    private string _lastHandledSignature = string.Empty;
    private DateTimeOffset _lastHandledUtc = DateTimeOffset.MinValue;

    private SupportErrorReporter()
    {
    }

    /// <summary>
    /// Resolves to LocalApplicationData\&lt;company name&gt;\Support\ErrorReports for the current
    /// user.
    /// </summary>
    private static string SupportRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyBranding.Name, "Support", "ErrorReports");
    private static string PendingFolder => Path.Combine(SupportRoot, "Pending");

    public async Task ShowErrorAndOfferAsync(Exception exception, string context, Window? owner = null, bool isFatal = false, CancellationToken cancellationToken = default)
    {
        // Cancellation is not reported, and it returns before the gate is taken, so there is
        // nothing to release.
        if (exception is OperationCanceledException)
        {
            return;
        }

        // ConfigureAwait(true) keeps the continuation on the calling thread, which the windows
        // created below need; a cancelled wait throws here, outside the try, so Release is not
        // called for a slot that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            var settings = SupportSettingsStore.Load();
            var report = CreateReport(exception, context, isFatal, settings);
            // Built from the redacted values; the time is updated only when a report is not
            // suppressed, so identical errors at 0, 10, 20 and 30 seconds are shown at 0 and 30
            // only (30 is not under 30).
            var duplicateSignature = $"{report.ExceptionType}|{report.Context}|{report.Message}";
            var now = DateTimeOffset.UtcNow;
            if (string.Equals(duplicateSignature, _lastHandledSignature, StringComparison.Ordinal) &&
                now - _lastHandledUtc < TimeSpan.FromSeconds(30))
            {
                AppLog.Warn("SupportErrorReporter", "The error was suppressed because an equivalent error report was shown only a moment ago: {0}", report.Context);
                return;
            }

            _lastHandledSignature = duplicateSignature;
            _lastHandledUtc = now;

            // With reporting off, the user only sees the message; nothing is saved to the pending
            // folder.
            if (!settings.EnableErrorReporting)
            {
                ShowErrorDialog(report.Message, owner);
                return;
            }

            SupportConnectivityResult connectivity;
            try
            {
                connectivity = await InternetConnectivityService.CheckSupportConnectivityAsync(settings, cancellationToken).ConfigureAwait(true);
            }
            catch
            {
                // Any failure of the check counts as unreachable, so the report is queued on disk
                // instead of being offered.
                connectivity = new SupportConnectivityResult(false, false, false, "The support endpoint could not be checked.");
            }

            if (!connectivity.CanOfferSend)
            {
                // The log excerpt is cleared before the report is written to disk.
                report.RecentLogExcerpt = string.Empty;
                var pendingFile = SavePending(report);
                var offlineMessage = string.Format(
                    LocalizationManager.Instance["Error.OfflineDescriptionFormat"],
                    report.Message,
                    pendingFile);
                ShowMessageBox(owner, offlineMessage, LocalizationManager.Instance["Error.Title"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The prompt window performs the send itself and exposes whether it was attempted and
            // whether it succeeded.
            var contextWindow = ResolveContextWindow(owner);
            var prompt = new ErrorReportPromptWindow(report, settings, connectivity);
            if (contextWindow is not null)
            {
                prompt.Owner = contextWindow;
            }

            prompt.ShowDialog();
            // If the user declined, SendAttempted is false and nothing is saved; only a failed
            // send queues ReportForRetry.
            if (prompt.SendAttempted && !prompt.SendSucceeded)
            {
                var savedFile = SavePending(prompt.ReportForRetry);
                ShowMessageBox(owner, string.Format(LocalizationManager.Instance["Error.QueuedAfterSendFailureFormat"], savedFile), LocalizationManager.Instance["Error.Title"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Fallback if building or showing the report failed: the original exception's message
            // is shown, redacted and capped at 2000 characters, and the empty inner catch keeps
            // this method from throwing back to its caller.
            AppLog.Error("SupportErrorReporter", ex, "The error report could not be generated. Check the log file and technical details.");
            try
            {
                ShowMessageBox(owner, SensitiveDataRedactor.Redact(exception.Message, 2000), LocalizationManager.Instance["Error.Title"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes a report straight to the pending folder with no dialog, no gate and no duplicate
    /// check, and swallows every failure.
    /// </summary>
    public void SavePendingException(Exception exception, string context, bool isFatal)
    {
        try
        {
            var settings = SupportSettingsStore.Load();
            var report = CreateReport(exception, context, isFatal, settings);
            report.RecentLogExcerpt = string.Empty;
            _ = SavePending(report);
        }
        catch
        {
        }
    }

    public async Task OfferPendingReportsAsync(Window? owner = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Materialised once so the count shown to the user matches the files that are
            // attempted.
            var pendingFiles = GetPendingFiles().ToList();
            if (pendingFiles.Count == 0)
            {
                return;
            }

            var settings = SupportSettingsStore.Load();
            if (!settings.EnableErrorReporting)
            {
                return;
            }

            var connectivity = await InternetConnectivityService.CheckSupportConnectivityAsync(settings, cancellationToken).ConfigureAwait(true);
            // Needs the error endpoint to be reachable; otherwise the files stay on disk for a
            // later run.
            if (!connectivity.ErrorEndpointReachable)
            {
                return;
            }

            var answer = ShowMessageBox(
                owner,
                string.Format(LocalizationManager.Instance["Error.PendingReportsPromptFormat"], pendingFiles.Count),
                LocalizationManager.Instance["Error.Title"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            var sent = 0;
            foreach (var pendingFile in pendingFiles)
            {
                // Checked between files; a cancellation raised inside the per-file try is
                // swallowed there, so it surfaces here on the next iteration and ends in the
                // silent catch below.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var json = await File.ReadAllTextAsync(pendingFile, cancellationToken).ConfigureAwait(true);
                    // A file holding the JSON literal null yields null and is skipped but kept;
                    // invalid JSON throws and is kept by the catch below.
                    var report = JsonSerializer.Deserialize<SupportErrorReport>(json);
                    if (report is null)
                    {
                        continue;
                    }

                    var result = await SupportErrorTransport.SendToEndpointAsync(settings, report, cancellationToken).ConfigureAwait(true);
                    if (!result.Success)
                    {
                        continue;
                    }

                    // A file is deleted only after the endpoint accepted it, so failures remain
                    // for the next offer.
                    File.Delete(pendingFile);
                    sent++;
                }
                catch
                {
                    // Keep failed pending files for a later attempt.
                }
            }

            // The confirmation appears only when at least one file was sent.
            if (sent > 0)
            {
                ShowMessageBox(
                    owner,
                    string.Format(LocalizationManager.Instance["Error.PendingReportsSentFormat"], sent),
                    LocalizationManager.Instance["Error.Title"],
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Warn("SupportErrorReporter", "Pending error reports could not be offered: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Settings are loaded only when the caller passes none.
    /// </summary>
    public SupportErrorReport CreateReport(Exception exception, string context, bool isFatal, SupportSettings? settings = null)
    {
        settings ??= SupportSettingsStore.Load();
        // Uses the entry assembly's version, then the executing assembly's, then "unknown".
        var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString() ?? "unknown";
        // ReportId has the form DSE-yyyyMMdd-HHmmss-<32 hex digits>; the text fields are capped at
        // 4000 (context), 8000 (message) and 64,000 (stack trace) characters after redaction.
        return new SupportErrorReport
        {
            ReportId = $"DSE-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}",
            TimestampUtc = DateTimeOffset.UtcNow,
            ApplicationVersion = version,
            UiCulture = LocalizationManager.Instance.Culture.Name,
            OperatingSystem = RuntimeInformation.OSDescription,
            Framework = RuntimeInformation.FrameworkDescription,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            Context = SensitiveDataRedactor.Redact(context, 4000),
            IsFatal = isFatal,
            ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
            Message = SensitiveDataRedactor.Redact(exception.Message, 8000),
            StackTrace = SensitiveDataRedactor.Redact(exception.StackTrace, 64_000),
            InnerException = FormatExceptionChain(exception.InnerException),
            RecentLogExcerpt = ReadRecentLogExcerpt(settings.MaxRecentLogCharacters),
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ApplicationName"] = CompanyBranding.DataSourceExplorer,
                ["Company"] = CompanyBranding.Name
            }
        };
    }

    public string SavePending(SupportErrorReport report)
    {
        Directory.CreateDirectory(PendingFolder);
        // ReportId is user-visible and also used as the durable pending-report
        // file name. Keep only letters, digits, hyphen, and underscore so
        // possible control characters cannot corrupt paths or generated logs.
        var safeId = new string(report.ReportId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        // Falls back to a fresh GUID if filtering removed every character.
        if (string.IsNullOrWhiteSpace(safeId))
        {
            safeId = Guid.NewGuid().ToString("N");
        }

        // Persist the complete error envelope rather than a loose set of fields.
        // That lets startup/retry code submit exactly the same support log that
        // the dialog attempted to send, including the environment and exception
        // hierarchy.
        var path = Path.Combine(PendingFolder, safeId + ".json");
        // File.WriteAllText replaces any existing file, so saving the same ReportId again
        // overwrites that file rather than adding a duplicate.
        File.WriteAllText(path, JsonSerializer.Serialize(report, _jsonOptions), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Returns at most 20 files, oldest creation time first; a missing folder or any I/O error
    /// gives an empty result.
    /// </summary>
    private static IEnumerable<string> GetPendingFiles()
    {
        try
        {
            if (!Directory.Exists(PendingFolder))
            {
                return Array.Empty<string>();
            }

            return Directory.EnumerateFiles(PendingFolder, "*.json", SearchOption.TopDirectoryOnly)
                .OrderBy(File.GetCreationTimeUtc)
                .Take(20)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Walks up to six levels, starting at the given inner exception, and writes a separator only
    /// between entries; deeper levels are dropped.
    /// </summary>
    private static string FormatExceptionChain(Exception? exception)
    {
        if (exception is null)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        var current = exception;
        for (var depth = 0; current is not null && depth < 6; current = current.InnerException, depth++)
        {
            if (builder.Length > 0)
            {
                builder.AppendLine().AppendLine("--- InnerException ---");
            }

            builder.Append(current.GetType().FullName).Append(": ").AppendLine(current.Message);
            builder.AppendLine(current.StackTrace ?? string.Empty);
        }

        return SensitiveDataRedactor.Redact(builder.ToString(), 64_000);
    }

    /// <summary>
    /// Returns the redacted tail of the application log, or an empty string if there is no log or
    /// reading fails.
    /// </summary>
    private static string ReadRecentLogExcerpt(int maxCharacters)
    {
        try
        {
            var logPath = AppLog.LogFilePath;
            if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
            {
                return string.Empty;
            }

            // FileShare.ReadWrite lets the file be opened while the logger still has it open for
            // writing.
            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Reads max(4096, 2 × maxCharacters) bytes, capped at the file length; the 2L keeps
            // the product in long. For example, 1000 gives 4096 bytes, 10,000 gives 20,000, and a
            // 3000-byte file is read whole.
            var byteCount = (int)Math.Min(stream.Length, Math.Max(4096, maxCharacters * 2L));
            stream.Seek(-byteCount, SeekOrigin.End);
            var buffer = new byte[byteCount];
            // Only the bytes actually returned are decoded.
            var read = stream.Read(buffer, 0, buffer.Length);
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            // When the read began mid-file, the partial first line is dropped, unless the only
            // newline is the last character.
            if (stream.Length > byteCount)
            {
                var newline = text.IndexOf('\n');
                if (newline >= 0 && newline + 1 < text.Length)
                {
                    text = text[(newline + 1)..];
                }
            }
            // Redaction also trims the result to maxCharacters.
            return SensitiveDataRedactor.Redact(text, maxCharacters);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void ShowErrorDialog(string message, Window? owner)
    {
        ShowMessageBox(owner, SensitiveDataRedactor.Redact(message, 4000), LocalizationManager.Instance["Error.Title"], MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Picks the dialog owner in order: the visible active window of the application, the given
    /// owner if it is visible and enabled, the main window if it is visible and enabled, then
    /// whichever of owner or main window is not null.
    /// </summary>
    private static Window? ResolveContextWindow(Window? owner)
    {
        try
        {
            var app = Application.Current;
            if (app is null)
            {
                return owner;
            }

            var activeWindow = app.Windows.OfType<Window>().FirstOrDefault(window => window.IsVisible && window.IsActive);
            if (activeWindow is not null)
            {
                return activeWindow;
            }

            if (owner is { IsVisible: true, IsEnabled: true })
            {
                return owner;
            }

            if (app.MainWindow is { IsVisible: true, IsEnabled: true })
            {
                return app.MainWindow;
            }

            return owner ?? app.MainWindow;
        }
        catch
        {
            // If enumerating the windows throws, the lookup is skipped and the owner, or else the
            // main window, is used.
            return owner ?? Application.Current?.MainWindow;
        }
    }

    private static MessageBoxResult ShowMessageBox(Window? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        var contextWindow = ResolveContextWindow(owner);
        // With no window available the message box is shown without an owner.
        if (contextWindow is null)
        {
            return MessageBox.Show(message, caption, button, image);
        }

        return MessageBox.Show(contextWindow, message, caption, button, image);
    }
}
