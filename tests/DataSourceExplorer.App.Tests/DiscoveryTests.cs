namespace DataSourceExplorer.App.Tests;

/// <summary>Discovery through the orchestrator with the built-in providers the main window registers.</summary>
public class DiscoveryTests
{
    private static DiscoveryOrchestrator CreateOrchestrator() => new(new IDataSourceDiscoveryProvider[]
    {
        new LocalWindowsDiscoveryProvider(),
        new RemoteWindowsOdbcDiscoveryProvider(),
        new MySqlProbeDiscoveryProvider(),
        new PostgreSqlProbeDiscoveryProvider(),
        new OracleProbeDiscoveryProvider(),
        new FileSystemDiscoveryProvider()
    });

    private static IEnumerable<DataSourceNode> Flatten(IEnumerable<DataSourceNode> nodes) => nodes.SelectMany(node => Flatten(node.Children).Prepend(node));

    [Fact]
    public async Task A_host_target_finds_the_MariaDB_and_PostgreSQL_servers_by_their_handshakes()
    {
        var nodes = Flatten(await CreateOrchestrator().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Host, Target = "127.0.0.1" })).ToList();

        var mariaDb = Assert.Single(nodes, node => node.Type == DataSourceType.MariaDb && node.Kind == "Instance");
        Assert.Equal("3306", mariaDb.Properties["Port"]);
        Assert.Contains(nodes, node => node.Type == DataSourceType.PostgreSql && (node.ConnectionString ?? string.Empty).Contains("5432"));
    }

    [Fact]
    public async Task A_folder_target_lists_the_connection_values_found_in_its_files()
    {
        var folder = Directory.CreateTempSubdirectory("dse-discovery").FullName;
        File.WriteAllText(Path.Combine(folder, "app.config"), "<add connectionString=\"Server=db-orders;Database=shop\" />");

        var root = Assert.Single(await CreateOrchestrator().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Directory, Target = folder }));

        Assert.Equal(folder, root.DisplayName);
        Assert.Contains(Flatten(root.Children), node => node.ConnectionString == "db-orders");
    }

    [Fact]
    public async Task A_kind_no_provider_handles_gives_one_placeholder_node()
    {
        var nodes = await CreateOrchestrator().DiscoverAsync(new DiscoveryRequest { Kind = TargetKind.Excel, Target = "C:/data" });

        Assert.Equal(DataSourceType.None, Assert.Single(nodes).Type);
    }
}
