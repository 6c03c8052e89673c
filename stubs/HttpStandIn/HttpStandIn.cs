// Shared host of the server stand-ins in stubs/ (CouchDB, Elasticsearch, InfluxDB 2): an HTTP
// listener on a free loopback port that hands every request to the stand-in's own handler.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DataSourceExplorer.StandIns;

public abstract class HttpStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    protected HttpStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>The base address the stand-in answers on.</summary>
    public Uri Address { get; }

    /// <summary>Answers one request. Segments are the unescaped path segments; body is the request text.</summary>
    protected abstract Task HandleAsync(HttpListenerContext context, string[] segments, string body);

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var segments = context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            await HandleAsync(context, segments, body);
        }
        catch (Exception ex)
        {
            await WriteAsync(context, 500, "text/plain", ex.Message);
        }
        finally
        {
            context.Response.Close();
        }
    }

    protected static async Task WriteAsync(HttpListenerContext context, int status, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    protected static Task WriteJsonAsync(HttpListenerContext context, int status, object value) =>
        WriteAsync(context, status, "application/json", JsonSerializer.Serialize(value));

    public void Dispose() => _listener.Close();
}
