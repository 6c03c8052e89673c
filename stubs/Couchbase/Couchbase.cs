// Stand-in for the Couchbase .NET SDK 3.x (CouchbaseNetClient 3), which the package registry here
// does not serve (only 2.5.0, without Cluster.ConnectAsync). It holds only the members
// CouchbaseConnector calls; its other work goes over Couchbase's REST API. No Couchbase server can
// be reached through this stand-in, so connecting reports that none is reachable.
namespace Couchbase;

public interface ICluster : IAsyncDisposable
{
    IBucketManager Buckets { get; }
    Task BucketAsync(string name);
    Task PingAsync();
}

public interface IBucketManager
{
    Task GetAllBucketsAsync();
}

public static class Cluster
{
    public static Task<ICluster> ConnectAsync(string connectionString, string username, string password) =>
        throw new InvalidOperationException($"No Couchbase server is reachable at {connectionString}: this build carries a stand-in SDK with no network protocol.");
}
