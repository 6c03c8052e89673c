// Stand-in for the Neo4j .NET driver (Neo4j.Driver), which the package registry here does not
// serve. It holds only the members Neo4jConnector calls. No Neo4j server can be reached through
// this stand-in: verifying connectivity or running a query reports that none is reachable.
namespace Neo4j.Driver;

public interface IAuthToken
{
}

public static class AuthTokens
{
    public static IAuthToken Basic(string username, string password) => new BasicAuthToken();

    private sealed class BasicAuthToken : IAuthToken
    {
    }
}

public static class GraphDatabase
{
    public static IDriver Driver(string uri, IAuthToken authToken) => new UnreachableDriver(uri);
}

public interface IDriver : IAsyncDisposable
{
    Task VerifyConnectivityAsync();
    IAsyncSession AsyncSession();
}

public interface IAsyncSession
{
    Task<IResultCursor> RunAsync(string query);
    Task CloseAsync();
}

public interface IResultCursor
{
    IRecord Current { get; }
    Task<bool> FetchAsync();
}

public interface IRecord
{
    object this[string key] { get; }
    IReadOnlyList<string> Keys { get; }
}

public interface INode
{
    string ElementId { get; }
    IReadOnlyDictionary<string, object> Properties { get; }
}

public static class ResultCursorExtensions
{
    public static async Task ForEachAsync(this IResultCursor cursor, Action<IRecord> action)
    {
        while (await cursor.FetchAsync()) action(cursor.Current);
    }

    /// <summary>Null for no record; more than one record throws, as the real driver does.</summary>
    public static async Task<IRecord?> SingleOrDefaultAsync(this IResultCursor cursor)
    {
        if (!await cursor.FetchAsync()) return null;
        var single = cursor.Current;
        if (await cursor.FetchAsync()) throw new InvalidOperationException("The result contains more than one record.");
        return single;
    }
}

public static class ValueExtensions
{
    public static T As<T>(this object value) => (T)value;
}

internal sealed class UnreachableDriver(string uri) : IDriver, IAsyncSession
{
    public Task VerifyConnectivityAsync() => throw Unreachable();

    public IAsyncSession AsyncSession() => this;

    public Task<IResultCursor> RunAsync(string query) => throw Unreachable();

    public Task CloseAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private Exception Unreachable() =>
        new InvalidOperationException($"No Neo4j server is reachable at {uri}: this build carries a stand-in driver with no network protocol.");
}
