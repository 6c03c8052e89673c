using DataSourceExplorer.Configuration;
using DataSourceExplorer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;

namespace DataSourceExplorer.App.Tests;

/// <summary>The desktop app's container-engine client against the engine started in-process on loopback.</summary>
public class RemoteDseConnectorTests
{
    [Fact]
    public async Task The_client_reaches_the_engine_with_its_key_and_meets_the_licence_wall()
    {
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseUrls("http://127.0.0.1:0");
            b.UseSetting("DSE_API_KEY", "secret-key");
            b.UseSetting("DSE_AUDIT_LOG_FILE", Path.Combine(Path.GetTempPath(), "dse-tests", "audit.log"));
            b.UseSetting("DSE_EXTERNAL_PLUGINS_DIR", Path.Combine(Path.GetTempPath(), "dse-tests", "no-plugins"));
        });
        factory.UseKestrel();
        factory.StartServer();
        var baseUrl = factory.ClientOptions.BaseAddress.ToString();

        using var client = new RemoteDseConnector(new ContainerEngineSettings { Enabled = true, BaseUrl = baseUrl, ApiKey = "secret-key", RouteMode = "AllRemote" });
        Assert.Equal("license-required", (await client.GetHealthAsync())!.Status);
        Assert.True(client.CanHandle(DataSourceType.Redis, "127.0.0.1:6379"));
        var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => client.TestConnectionAsync("127.0.0.1:6379"));
        Assert.Contains("denied", denied.Message);

        using var wrongKey = new RemoteDseConnector(new ContainerEngineSettings { Enabled = true, BaseUrl = baseUrl, ApiKey = "other", RouteMode = "AllRemote" });
        wrongKey.CanHandle(DataSourceType.Redis, "127.0.0.1:6379");
        var rejected = await Assert.ThrowsAsync<InvalidOperationException>(() => wrongKey.ListTablesAsync("127.0.0.1:6379"));
        Assert.Contains("API key", rejected.Message);
    }

    [Fact]
    public async Task A_failed_connector_call_shows_the_engines_problem_detail_and_loopback_servers_go_to_the_container_host()
    {
        // The engine answers a connector failure past the licence wall as Program.cs's Problem does.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var engine = builder.Build();
        string? sent = null;
        engine.MapPost(DseContainerProtocol.TestConnectionPath, async (HttpRequest request) =>
        {
            sent = (await request.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("connectionString").GetString();
            return Results.Problem(detail: "login failed for user u", statusCode: StatusCodes.Status502BadGateway, title: "Connection test failed");
        });
        await engine.StartAsync();

        using var client = new RemoteDseConnector(new ContainerEngineSettings { Enabled = true, BaseUrl = engine.Urls.First(), ApiKey = "secret-key", RouteMode = "AllRemote" });
        client.CanHandle(DataSourceType.SqlServer, "Server=tcp:localhost,1433;Database=shop");
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => client.TestConnectionAsync("Server=tcp:localhost,1433;Database=shop"));
        Assert.EndsWith("failed: login failed for user u", failed.Message);
        // A loopback server keeps its tcp: prefix and is reached from the container through its host.
        Assert.Equal("Server=tcp:host.docker.internal,1433;Database=shop", sent);
    }
}
