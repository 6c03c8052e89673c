using DataSourceExplorer.Configuration;
using DataSourceExplorer.Services;
using Microsoft.AspNetCore.Hosting;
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
}
