using System.Net;
using System.Net.Sockets;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

/// <summary>Discovery through the orchestrator with the built-in providers the main window registers.</summary>
public class DiscoveryTests
{
    /// <summary>
    /// The same six built-in providers back every orchestrator test here.
    /// </summary>
    private static DiscoveryOrchestrator CreateOrchestrator() => new(new IDataSourceDiscoveryProvider[]
    {
        new LocalWindowsDiscoveryProvider(),
        new RemoteWindowsOdbcDiscoveryProvider(),
        new MySqlProbeDiscoveryProvider(),
        new PostgreSqlProbeDiscoveryProvider(),
        new OracleProbeDiscoveryProvider(),
        new FileSystemDiscoveryProvider()
    });

    /// <summary>
    /// Depth first, each node before its own descendants: root, child, grandchild, then the next
    /// child.
    /// </summary>
    private static IEnumerable<DataSourceNode> Flatten(IEnumerable<DataSourceNode> nodes) => nodes.SelectMany(node => Flatten(node.Children).Prepend(node));

    [Fact]
    public async Task A_host_target_finds_the_MariaDB_and_PostgreSQL_servers_by_their_handshakes()
    {
        var nodes = Flatten(await CreateOrchestrator().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Host, Target = "127.0.0.1" })).ToList();

        // 3306 and 5432 are the usual MySQL/MariaDB and PostgreSQL ports; exactly one MariaDB
        // instance node is expected.
        var mariaDb = Assert.Single(nodes, node => node.Type == DataSourceType.MariaDb && node.Kind == "Instance");
        Assert.Equal("3306", mariaDb.Properties["Port"]);
        Assert.Contains(nodes, node => node.Type == DataSourceType.PostgreSql && (node.ConnectionString ?? string.Empty).Contains("5432"));
    }

    [Fact]
    public async Task A_folder_target_lists_the_connection_values_found_in_its_files()
    {
        var folder = Directory.CreateTempSubdirectory("dse-discovery").FullName;
        // Values come in three forms: connectionString attributes, ini key lines and a .dsn
        // section, including a host:port/service value and an Access file path.
        File.WriteAllText(Path.Combine(folder, "app.config"), "<add connectionString=\"Server=db-orders;Database=shop\" />\n<add connectionString=\"Server=myaccount.snowflakecomputing.com\" />");
        File.WriteAllText(Path.Combine(folder, "odbc.ini"), "[shop]\nserver=db-ini\ndatabase=shop\nDataSource=dbhost:1521/ORCL\nDataSource=C:\\data\\shop.accdb\n");
        File.WriteAllText(Path.Combine(folder, "sales.dsn"), "[ODBC]\nSERVER=sqlprod01\n");

        var root = Assert.Single(await CreateOrchestrator().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Directory, Target = folder }));

        // One root node named after the folder holds all that was found in it.
        Assert.Equal(folder, root.DisplayName);
        Assert.Contains(Flatten(root.Children), node => node.ConnectionString == "db-orders");
        Assert.Contains(Flatten(root.Children), node => node.ConnectionString == "db-ini");
        Assert.Contains(Flatten(root.Children), node => node.ConnectionString == "dbhost:1521/ORCL");
        Assert.Contains(Flatten(root.Children), node => node.ConnectionString == @"C:\data\shop.accdb");
        Assert.Contains(Flatten(root.Children), node => node.ConnectionString == "sqlprod01");
        // The snowflakecomputing.com host is expected to be typed Snowflake.
        Assert.Equal(DataSourceType.Snowflake, Assert.Single(Flatten(root.Children), node => node.ConnectionString == "myaccount.snowflakecomputing.com").Type);
        // The first child's connection string is one the file-system connector can list, and the
        // list includes odbc.ini.
        Assert.Contains(await new FileSystemConnector().ListTablesAsync(root.Children[0].ConnectionString!), table => table.Name == "odbc.ini");
    }

    [Fact]
    public async Task The_Oracle_probe_brackets_an_IPv6_host_in_its_data_source()
    {
        // Port 0 lets the system pick a free port, giving the probe an open port on ::1.
        using var listener = new TcpListener(IPAddress.IPv6Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var nodes = Flatten(await new OracleProbeDiscoveryProvider().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Host, Target = $"[::1]:{port}" }));

        // Without brackets the port's colon could not be told from the colons of the IPv6 address.
        Assert.Contains(nodes, node => node.ConnectionString == $"Data Source=[::1]:{port};");
    }

    [Fact]
    public async Task A_kind_no_provider_handles_gives_one_placeholder_node()
    {
        // No built-in provider handles Excel, so the result is a single placeholder of type None.
        var nodes = await CreateOrchestrator().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Excel, Target = "C:/data" });

        Assert.Equal(DataSourceType.None, Assert.Single(nodes).Type);
    }
}

/// <summary>Plugins loaded from the plugin folder join discovery; a disabled one is listed but not loaded.</summary>
public class PluginLoaderTests
{
    [Fact]
    public async Task The_template_plugin_discovers_environment_connections_until_it_is_disabled()
    {
        var folder = Directory.CreateTempSubdirectory("dse-plugins").FullName;
        // Plugin enable state is written under the temporary folder, not the user's own settings.
        PluginSettingsStore.SettingsPath = Path.Combine(folder, "settings", "plugins.json");
        // The loader gets a folder holding only a copy of the template plugin's assembly.
        File.Copy(typeof(DataSourceExplorer.Plugin.Template.EnvVarDiscoveryProvider).Assembly.Location, Path.Combine(folder, "DataSourceExplorer.Plugin.Template.dll"));
        // Both variables share the DSE_CONN_ prefix, and the nodes below are named by what follows
        // it.
        Environment.SetEnvironmentVariable("DSE_CONN_Shop", "Server=127.0.0.1;Database=shop");
        Environment.SetEnvironmentVariable("DSE_CONN_Pg", "Host=127.0.0.1;Port=5432;Username=dse;Password=dse;Database=dse");

        var catalog = PluginLoader.Load(folder);
        var entry = Assert.Single(catalog.Plugins);
        Assert.True(entry.IsLoaded);
        var nodes = await new DiscoveryOrchestrator(catalog.DiscoveryProviders).DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.EnvironmentVariables, Target = "" });
        Assert.Contains(Assert.Single(nodes).Children, node => node.DisplayName == "Shop" && node.ConnectionString == "Server=127.0.0.1;Database=shop");
        // Pg is typed PostgreSql from its connection text.
        Assert.Contains(nodes[0].Children, node => node.DisplayName == "Pg" && node.Type == DataSourceType.PostgreSql);

        PluginSettingsStore.SetEnabled(entry.FileName, false);
        var reloaded = PluginLoader.Load(folder);
        // The disabled plugin is still listed and counted but supplies no providers.
        Assert.Equal(1, reloaded.DisabledCount);
        Assert.Empty(reloaded.DiscoveryProviders);
    }
}

/// <summary>A custom source's type detected from its connection text.</summary>
public class EndpointDetectorTests
{
    [Fact]
    public async Task Detection_tells_the_servers_by_their_handshakes_and_files_by_their_extension()
    {
        // With no type given, the server answering on 3306 is detected as MariaDB and a connection
        // string is suggested.
        var mariaDb = await EndpointDetector.DetectAsync("127.0.0.1:3306", null);
        Assert.Equal(DataSourceType.MariaDb, mariaDb.Type);
        Assert.StartsWith("Server=127.0.0.1;Port=3306", mariaDb.SuggestedConnectionString);

        var postgres = await EndpointDetector.DetectAsync("Host=127.0.0.1;Port=5432;Username=dse", DataSourceType.PostgreSql);
        // The port comes from Port=5432 in the key-value text, and no suggestion is expected here.
        Assert.Equal((DataSourceType.PostgreSql, true, 5432), (postgres.DetectedType, postgres.Reachable, postgres.Port));
        Assert.Null(postgres.SuggestedConnectionString);

        var file = Path.Combine(Directory.CreateTempSubdirectory("dse-detect").FullName, "shop.sqlite");
        // The file is empty, so only its .sqlite extension can tell what it is.
        File.WriteAllText(file, "");
        Assert.Equal("Data Source=" + file, (await EndpointDetector.DetectAsync(file, null)).SuggestedConnectionString);

        var closed = await EndpointDetector.DetectAsync("127.0.0.1:1", DataSourceType.Redis);
        // Nothing answers on port 1: Type keeps the Redis passed in while DetectedType is Unknown.
        Assert.Equal((DataSourceType.Redis, DataSourceType.Unknown, false), (closed.Type, closed.DetectedType, closed.Reachable));
    }
}
