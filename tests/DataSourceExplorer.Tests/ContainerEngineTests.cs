using System.Net;
using System.Net.Http.Json;
using System.Runtime.Loader;
using System.Text.Json;
using DataSourceExplorer.Plugin.MongoDb;
using DataSourceExplorer.Plugin.Oracle;
using DataSourceExplorer.Server.Services;
using DataSourceExplorer.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace DataSourceExplorer.Tests;

public class ContainerEngineTests
{
    /// <summary>
    /// Each call builds a fresh engine. A null key becomes an empty setting, which leaves the API
    /// unconfigured. The audit log and an empty plugin folder live under temp.
    /// </summary>
    private static HttpClient StartEngine(string? apiKey)
    {
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("DSE_API_KEY", apiKey ?? string.Empty);
            b.UseSetting("DSE_AUDIT_LOG_FILE", Path.Combine(Path.GetTempPath(), "dse-tests", "audit.log"));
            b.UseSetting("DSE_EXTERNAL_PLUGINS_DIR", Path.Combine(Path.GetTempPath(), "dse-tests", "no-plugins"));
        });
        return factory.CreateClient();
    }

    [Fact]
    public async Task Api_is_gated_by_key_then_licence_while_health_answers()
    {
        var unconfigured = StartEngine(null);
        // With no key configured, the API refuses every request with 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await unconfigured.GetAsync("/api/v1/connectors")).StatusCode);

        var client = StartEngine("secret-key");
        // Health needs no key and reports the licence state.
        var health = await client.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("license-required", health.GetProperty("status").GetString());
        Assert.True(health.GetProperty("connectorCount").GetInt32() > 20);

        var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/v1/connectors") { Headers = { { "X-DSE-API-Key", "other" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);

        // The right key reaches the licence check, which fails closed without a machine code or licence.
        var right = new HttpRequestMessage(HttpMethod.Get, "/api/v1/connectors") { Headers = { { "X-DSE-API-Key", "secret-key" } } };
        var response = await client.SendAsync(right);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal("invalid", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        // Every later request carries the right key, so each job path below meets the licence
        // gate.
        client.DefaultRequestHeaders.Add(DseContainerProtocol.ApiKeyHeader, "secret-key");
        foreach (var path in new[] { DseContainerProtocol.TestConnectionPath, DseContainerProtocol.TablesPath, DseContainerProtocol.ColumnsPath, DseContainerProtocol.SampleQueryPath, DseContainerProtocol.QueryPath })
        {
            // The request never reaches the Redis connector. The licence gate answers first.
            var post = await client.PostAsJsonAsync(path, new DseQueryRequest { Type = DataSourceType.Redis, ConnectionString = "127.0.0.1:6379", Sql = "KEYS *" });
            Assert.Equal(HttpStatusCode.Forbidden, post.StatusCode);
        }
    }

    [Fact]
    public void Host_composes_built_ins_plugins_and_external_folder_and_resolves_by_type_and_string()
    {
        var folder = Directory.CreateTempSubdirectory("dse-plugins").FullName;
        // A copy of a built-in plugin, to check that duplicates are dropped.
        File.Copy(typeof(MongoDbConnector).Assembly.Location, Path.Combine(folder, "DataSourceExplorer.Plugin.MongoDb.dll"));
        // The template plugin holds a discovery provider only, which the engine does not scan for.
        File.Copy(typeof(Plugin.Template.EnvVarDiscoveryProvider).Assembly.Location, Path.Combine(folder, "DataSourceExplorer.Plugin.Template.dll"));
        // Not an assembly. The loader records the error instead of throwing.
        File.WriteAllText(Path.Combine(folder, "broken.dll"), "not an assembly");

        // The external plugin loads in its own context yet shares the host's contracts.
        var external = ConnectorPluginLoader.LoadFromFolder(folder);
        var loaded = Assert.Single(external.Connectors);
        // The external plugin is loaded in a context of its own, not the default one.
        Assert.NotEqual(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(loaded.GetType().Assembly));
        Assert.StartsWith("broken.dll", Assert.Single(external.Errors));

        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DSE_EXTERNAL_PLUGINS_DIR"] = folder }).Build();
        var host = new DseConnectorHost(config, NullLogger<DseConnectorHost>.Instance);
        // The external copy of a built-in plugin is dropped as a duplicate; only the bad file is reported.
        Assert.Single(host.Connectors, c => c.GetType().FullName == typeof(MongoDbConnector).FullName);
        Assert.Contains(host.PluginLoadErrors, e => e.StartsWith("broken.dll"));

        Assert.IsType<SqlServerConnector>(host.Resolve(DataSourceType.SqlServer, "Server=db;Database=x"));
        Assert.IsType<MySqlNativeConnector>(host.Resolve(DataSourceType.MariaDb, "Server=db;Uid=u"));
        Assert.IsType<OracleConnector>(host.Resolve(DataSourceType.Oracle, "Data Source=db:1521/XE;User Id=u"));
        Assert.IsType<MongoDbConnector>(host.Resolve(DataSourceType.MongoDb, "mongodb://127.0.0.1:27017"));
        Assert.IsType<Plugin.Extended.RedisConnector>(host.Resolve(DataSourceType.Redis, "127.0.0.1:6379"));
        // The same type with an ODBC string falls through to the ODBC fallback.
        Assert.IsType<OdbcConnector>(host.Resolve(DataSourceType.SqlServer, "Driver={SQLite3};Database=x.db"));
        // Null when no connector handles the type or the string.
        Assert.Null(host.Resolve(DataSourceType.Salesforce, "nothing"));
    }

    [Fact]
    public void Errors_lose_their_secrets_before_reaching_the_client()
    {
        var message = "login failed: Password=\"p;w\";User=x; ApiKey=abc url mongodb://admin:hunter2@db:27017";
        var sanitized = DseServerSecurity.SanitizeError(message);
        // A quoted value containing a semicolon is masked whole. User names and hosts are kept.
        Assert.Equal("login failed: Password=***;User=x; ApiKey=*** url mongodb://***:***@db:27017", sanitized);
        // Long messages are cut: 5000 characters come back as 1603.
        Assert.Equal(1603, DseServerSecurity.SanitizeError(new string('x', 5000)).Length);
        // Keys of different lengths compare unequal.
        Assert.False(DseServerSecurity.FixedTimeEquals("key", "key2"));
    }

    [Fact]
    public void Query_results_are_capped_on_the_wire()
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("id", typeof(int));
        for (var i = 0; i < 250; i++) table.Rows.Add(i);

        // The cap is 100 rows. Truncated and SourceRowCount tell the client that 150 of the 250
        // rows were dropped.
        var response = DseQueryWireCodec.Encode(table, "test", 100);
        Assert.Equal((100, true, 250), (response.Rows.Count, response.Truncated, response.SourceRowCount));
        var decoded = DseQueryWireCodec.Decode(response);
        // The first 100 rows are kept in order, so row 99 holds id 99.
        Assert.Equal(99, decoded.Rows[99]["id"]);
    }
}
