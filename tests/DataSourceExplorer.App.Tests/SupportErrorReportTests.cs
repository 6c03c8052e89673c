using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DataSourceExplorer.Configuration;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

[Collection("Settings folder")]
public class SupportErrorReportTests
{
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task A_report_is_redacted_carries_the_log_tail_and_is_sent_or_kept_pending()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dse-data").FullName);
        AppLog.Info("Test", "Opening the catalog of {0}", "warehouse-7");
        Exception thrown;
        try { throw new InvalidOperationException("Login failed for Server=db;User Id=sa;Password=Sup3r!;", new TimeoutException("token=abc123")); }
        catch (Exception ex) { thrown = ex; }

        var report = SupportErrorReporter.Instance.CreateReport(thrown, "Loading tables from https://admin:hunter2@db.local/", isFatal: false, new SupportSettings());
        Assert.Equal("Login failed for Server=db;User Id=sa;Password=***;", report.Message);
        Assert.Contains("token=***", report.InnerException);
        Assert.Contains("https://***:***@db.local/", report.Context);
        Assert.Contains("warehouse-7", report.RecentLogExcerpt);

        // Sent: the endpoint on loopback receives the report and names its reference.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            var reply = JsonSerializer.SerializeToUtf8Bytes(new { reportId = "SR-42" });
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
            return JsonSerializer.Deserialize<SupportErrorReport>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        });
        var settings = new SupportSettings { ErrorReportEndpoint = $"http://127.0.0.1:{port}/reports" };
        var result = await SupportErrorTransport.SendToEndpointAsync(settings, report);
        Assert.True(result.Success, result.Message);
        Assert.Equal("SR-42", result.ServerReportId);
        Assert.Equal(report.ReportId, (await received).ReportId);

        // Endpoint down: the report is kept in the pending folder the next start offers from.
        listener.Stop();
        Assert.False((await SupportErrorTransport.SendToEndpointAsync(settings, report)).Success);
        var pending = SupportErrorReporter.Instance.SavePending(report);
        var pendingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyBranding.Name, "Support", "ErrorReports", "Pending");
        Assert.Equal(pendingFolder, Path.GetDirectoryName(pending));
        Assert.Equal(report.ReportId, JsonSerializer.Deserialize<SupportErrorReport>(File.ReadAllText(pending))!.ReportId);
    }
}
