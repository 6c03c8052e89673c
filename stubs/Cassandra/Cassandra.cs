// Stand-in for the DataStax Cassandra driver (CassandraCSharpDriver), which the package registry
// here does not serve. It holds only the members CassandraConnector calls. No Cassandra server can
// be reached from this build, so connecting reports that no host is reachable.
namespace Cassandra;

public interface ICluster : IDisposable
{
    Metadata Metadata { get; }
    Task ConnectAsync();
    Task ConnectAsync(string keyspace);
}

public sealed class Cluster : ICluster
{
    private readonly string _contactPoint;
    private readonly int _port;

    internal Cluster(string contactPoint, int port)
    {
        _contactPoint = contactPoint;
        _port = port;
    }

    public static Builder Builder() => new();

    public Metadata Metadata { get; } = new();

    public Task ConnectAsync() => ConnectAsync(string.Empty);

    public Task ConnectAsync(string keyspace) =>
        throw new InvalidOperationException($"No Cassandra host is reachable at {_contactPoint}:{_port}: this build carries a stand-in driver with no network protocol.");

    public void Dispose()
    {
    }
}

public sealed class Builder
{
    private string _contactPoint = "127.0.0.1";
    private int _port = 9042;

    public Builder AddContactPoint(string address)
    {
        _contactPoint = address;
        return this;
    }

    public Builder WithPort(int port)
    {
        _port = port;
        return this;
    }

    public Builder WithCredentials(string username, string password) => this;

    public Cluster Build() => new(_contactPoint, _port);
}

/// <summary>Cluster metadata; empty, since no cluster is ever connected.</summary>
public sealed class Metadata
{
    public ICollection<string> GetKeyspaces() => Array.Empty<string>();

    public KeyspaceMetadata? GetKeyspace(string name) => null;
}

public sealed class KeyspaceMetadata
{
    public ICollection<string> GetTablesNames() => Array.Empty<string>();

    public TableMetadata? GetTableMetadata(string name) => null;
}

public sealed class TableMetadata
{
    public TableColumn[] TableColumns { get; init; } = Array.Empty<TableColumn>();
}

public sealed class TableColumn
{
    public string Name { get; init; } = string.Empty;
    public string TypeCode { get; init; } = string.Empty;
}
