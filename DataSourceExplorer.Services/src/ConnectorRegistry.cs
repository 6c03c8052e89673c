/*
 * Holds an ordered list of connectors and resolves a request to the first one whose CanHandle
 * accepts it, so list order decides precedence.
 */
namespace DataSourceExplorer.Services;

public sealed class ConnectorRegistry
{
    private readonly List<IDataSourceConnector> _connectors;

    public ConnectorRegistry(IEnumerable<IDataSourceConnector>? pluginConnectors = null, IDataSourceConnector? priorityConnector = null)
    {
        _connectors = [];
        // A priority connector goes first, ahead of the built-ins.
        if (priorityConnector is not null)
        {
            _connectors.Add(priorityConnector);
        }

        _connectors.AddRange([
            new SqlServerConnector(),
            new PostgreSqlConnector(),
            new SqliteConnector(),
            new MySqlNativeConnector(),
            new FileSystemConnector()
        ]);
        if (pluginConnectors is not null)
        {
            _connectors.AddRange(pluginConnectors);
        }

        // Added last, so ODBC is only chosen when no earlier connector accepts the request.
        _connectors.Add(new OdbcConnector());
    }

    public IDataSourceConnector? Resolve(DataSourceType type, string connectionString)
        => _connectors.FirstOrDefault(x => x.CanHandle(type, connectionString));

    public IReadOnlyList<IDataSourceConnector> AllConnectors => _connectors;
}
