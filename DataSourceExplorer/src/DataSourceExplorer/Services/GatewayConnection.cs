/*
 * Turns a destination request into a connection string and tests it through the connector the
 * registry resolves for its type. BuildConnectionString uses the request's own string when it has
 * one. Otherwise it assembles one from host, port, database and credentials, using the key names
 * of the request's type. Both the preparation service and the strategy's test call it. The
 * strategy from the factory holds the request passed to setGatewayRequest, and an exception from
 * the connection test comes back as a result with a message.
 */
using System.Data.Common;

namespace DataSourceExplorer.Services;

/// <summary>A destination to test: a connection string, or its parts (host, port, database, user, password).</summary>
public sealed class GatewayConnectionRequest
{
    public DataSourceType SourceType { get; init; }
    public string? ConnectionString { get; init; }
    public string? InstanceName { get; init; }
    public string? Host { get; init; }
    /// <summary>
    /// Kept as text; it is trimmed, and an empty port is left out of the built string.
    /// </summary>
    public string? PortText { get; init; }
    public string? DatabaseOrService { get; init; }
    public string? UserName { get; init; }
    public string? Password { get; init; }
}

public sealed class PreparedGatewayTarget
{
    public DataSourceType SourceType { get; init; }
    public string ConnectionString { get; init; } = string.Empty;
}

public sealed class GatewayConnectionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
}

public static class GatewayTargetPreparationService
{
    public static Task<PreparedGatewayTarget> prepareForConnectionTestAsync(GatewayConnectionRequest request)
        => Task.FromResult(new PreparedGatewayTarget { SourceType = request.SourceType, ConnectionString = BuildConnectionString(request) });

    /// <summary>The request's own connection string, else one built from its parts in the form the type's driver reads.</summary>
    internal static string BuildConnectionString(GatewayConnectionRequest request)
    {
        // A supplied connection string wins over every separate part and is only trimmed, not
        // checked.
        if (!string.IsNullOrWhiteSpace(request.ConnectionString))
            return request.ConnectionString.Trim();

        // Null parts become empty so the length checks and concatenations below never see null.
        var host = (request.Host ?? string.Empty).Trim();
        var port = (request.PortText ?? string.Empty).Trim();
        var builder = new DbConnectionStringBuilder();
        switch (request.SourceType)
        {
            case DataSourceType.PostgreSql:
                builder["Host"] = host; builder["Port"] = port; builder["Database"] = request.DatabaseOrService; builder["Username"] = request.UserName; builder["Password"] = request.Password;
                break;
            case DataSourceType.MySql or DataSourceType.MariaDb:
                builder["Server"] = host; builder["Port"] = port; builder["Database"] = request.DatabaseOrService; builder["Uid"] = request.UserName; builder["Pwd"] = request.Password;
                break;
            case DataSourceType.Oracle:
                // Host, an optional ":port", then "/" and the service: host "db1", port "1521" and
                // service "ORCL" give "db1:1521/ORCL", and without a port "db1/ORCL".
                builder["Data Source"] = $"{host}{(port.Length > 0 ? ":" + port : string.Empty)}/{request.DatabaseOrService}"; builder["User Id"] = request.UserName; builder["Password"] = request.Password;
                break;
            default:
                // Every other type goes here: the instance follows a backslash and the port a
                // comma, so host "srv", instance "inst" and port "1433" give "srv\inst,1433".
                var server = string.IsNullOrWhiteSpace(request.InstanceName) ? host : host + "\\" + request.InstanceName.Trim();
                builder["Server"] = port.Length > 0 ? server + "," + port : server; builder["Database"] = request.DatabaseOrService; builder["User ID"] = request.UserName; builder["Password"] = request.Password;
                builder["TrustServerCertificate"] = "True";
                break;
        }

        // Drops every key whose value is null or blank, so an unset port or password never appears
        // as an empty entry. The keys are copied first so the builder is not changed while its key
        // collection is enumerated.
        foreach (var key in builder.Keys.Cast<string>().Where(key => string.IsNullOrWhiteSpace(builder[key]?.ToString())).ToList())
            builder.Remove(key);
        return builder.ConnectionString;
    }
}

public interface IGatewayConnectorStrategy
{
    IGatewayConnectorStrategy setGatewayRequest(GatewayConnectionRequest request);
    GatewayConnectionResult test();
}

/// <summary>Tests a destination through the connector its type resolves to in the given registry (the main window's, with the plugins' connectors).</summary>
public static class GatewayConnectorFactory
{
    public static IGatewayConnectorStrategy create(DataSourceType sourceType, ConnectorRegistry connectors) => new ConnectorStrategy(sourceType, connectors);

    /// <summary>
    /// Stateful: each setGatewayRequest call replaces the stored request, and test reads whichever
    /// one was stored last.
    /// </summary>
    private sealed class ConnectorStrategy(DataSourceType sourceType, ConnectorRegistry connectors) : IGatewayConnectorStrategy
    {
        private GatewayConnectionRequest? _request;

        public IGatewayConnectorStrategy setGatewayRequest(GatewayConnectionRequest request)
        {
            _request = request;
            return this;
        }

        public GatewayConnectionResult test()
        {
            // The connector is resolved by the factory's type, while the key layout follows the
            // request's SourceType. Without a request, the fallback has no parts, so most types
            // give an empty string and the default branch gives only TrustServerCertificate.
            var connectionString = GatewayTargetPreparationService.BuildConnectionString(_request ?? new GatewayConnectionRequest { SourceType = sourceType });
            var connector = connectors.Resolve(sourceType, connectionString);
            if (connector is null)
                return new GatewayConnectionResult { Message = $"No connector handles {sourceType}." };
            try
            {
                // Runs the async test on the thread pool and blocks until it ends, keeping its
                // continuations off the caller's context. GetResult rethrows the connector's own
                // exception, not an AggregateException.
                var ok = Task.Run(() => connector.TestConnectionAsync(connectionString)).GetAwaiter().GetResult();
                // The message is the connector's name whether the test returned true or false.
                return new GatewayConnectionResult { Success = ok, Message = connector.Name };
            }
            catch (Exception ex)
            {
                return new GatewayConnectionResult { Message = ex.Message };
            }
        }
    }
}
