/*
 * Scans the process environment for variables whose names start with DSE_CONN_ and turns each
 * non-blank one into a data source node under a single group node. The text after the prefix
 * becomes the display name and the value becomes the connection string. The type comes from a
 * DSE_TYPE_ variable for the same name if it parses, otherwise from keywords in the connection
 * string.
 */
using DataSourceExplorer.Contracts;

namespace DataSourceExplorer.Plugin.Template;

public sealed class EnvVarDiscoveryProvider : IDataSourceDiscoveryProvider
{
    public string Name => "Environment Variables (Template)";

    public bool CanHandle(DiscoveryRequest request) => request.Kind == TargetKind.EnvironmentVariables;

    public Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        // Example: env vars like DSE_CONN_MyDb = "Server=...;..."
        var vars = Environment.GetEnvironmentVariables();
        var cons = new List<(string Name, string Cs, DataSourceType Type)>();

        foreach (var keyObj in vars.Keys)
        {
            var key = keyObj?.ToString() ?? "";
            // The prefix is matched ignoring case, so dse_conn_MyDb is picked up too.
            if (!key.StartsWith("DSE_CONN_", StringComparison.OrdinalIgnoreCase))
                continue;

            var name = key.Substring("DSE_CONN_".Length);
            var cs = vars[keyObj]?.ToString() ?? "";
            // A variable named exactly DSE_CONN_, or one whose value is blank, is skipped.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(cs))
                continue;

            cons.Add((name, cs, InferTypeFromEnv(vars, name, cs)));
        }

        // The group node is returned even when nothing matched; it then has no children and a
        // subtitle of 0.
        var root = new DataSourceNode
        {
            DisplayName = "Environment variables",
            Type = DataSourceType.OdbcGeneric,
            Kind = "group",
            Subtitle = $"{cons.Count}",
            Description = "Discovered connection strings from environment variables (DSE_CONN_*)."
        };

        // Sorting by name ignoring case keeps the output order independent of how the environment
        // enumerates.
        foreach (var (name, cs, type) in cons.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            var ds = new DataSourceNode
            {
                DisplayName = name,
                Type = type,
                Kind = "datasource",
                Subtitle = type.ToString(),
                Description = "From environment variable",
                ConnectionString = cs
            };
            // The stored name always uses the upper-case prefix, whatever case the key had.
            ds.Properties["EnvVar"] = $"DSE_CONN_{name}";
            root.Children.Add(ds);
        }

        return Task.FromResult<IReadOnlyList<DataSourceNode>>(new[] { root });
    }

    private static DataSourceType InferTypeFromEnv(System.Collections.IDictionary vars, string name, string cs)
    {
        // Optional override: DSE_TYPE_MyDb=MySql|SqlServer|PostgreSql|MongoDB|...
        var typeKey = $"DSE_TYPE_{name}";
        if (vars.Contains(typeKey))
        {
            var t = vars[typeKey]?.ToString();
            // If the override does not parse, the connection-string rules below decide.
            if (Enum.TryParse<DataSourceType>(t, ignoreCase: true, out var parsed))
                return parsed;
        }

        var s = cs.ToLowerInvariant();

        // This runs before the SQL Server rule because both match "data source=": "Data
        // Source=app.db" gives SQLite, while "Data Source=srv01" gives SqlServer.
        if (s.Contains("data source=") && (s.Contains(".db") || s.Contains(".sqlite")))
            return DataSourceType.SQLite;

        if (s.Contains("server=") || s.Contains("data source="))
            return DataSourceType.SqlServer;

        // The first matching rule wins, so a string that also contains "server=" is already
        // SqlServer by this point.
        if (s.Contains("host=") && s.Contains("username="))
            return DataSourceType.PostgreSql;

        if (s.Contains("mongodb://") || s.Contains("mongodb+srv://"))
            return DataSourceType.MongoDb;

        if (s.Contains("dsn="))
            return DataSourceType.OdbcGeneric;

        return DataSourceType.Unknown;
    }
}
