/*
 * Builds one connector registry from three bundled plugin assemblies plus a configurable external
 * plugin folder, gathering every load error into one list. Bundled connectors are added first,
 * then external ones, and duplicates by type name are dropped before the registry is built. A
 * static helper compares API keys in fixed time and strips credentials from error text before it
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Plugin.Extended;
using DataSourceExplorer.Plugin.MongoDb;
using DataSourceExplorer.Plugin.Oracle;
using DataSourceExplorer.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DataSourceExplorer.Server.Services;

public sealed class DseConnectorHost
{
    /// <summary>
    /// Shared by bundled-assembly loading and the external folder load, and exposed through
    /// PluginLoadErrors.
    /// </summary>
    private readonly List<string> _pluginLoadErrors = new();
    private readonly ConnectorRegistry _registry;

    public DseConnectorHost(IConfiguration configuration, ILogger<DseConnectorHost> logger)
    {
        var connectors = new List<IDataSourceConnector>();
        AddAssemblyConnectors(typeof(MongoDbConnector).Assembly, connectors, logger);
        AddAssemblyConnectors(typeof(OracleConnector).Assembly, connectors, logger);
        AddAssemblyConnectors(typeof(RedisConnector).Assembly, connectors, logger);
        // The flat variable name is checked first, then the config section key, then the default
        // folder.
        var externalDir = configuration["DSE_EXTERNAL_PLUGINS_DIR"] ?? configuration["DseServer:ExternalPluginsDirectory"] ?? "/app/plugins/external";
        var external = ConnectorPluginLoader.LoadFromFolder(externalDir, logger);
        connectors.AddRange(external.Connectors);
        _pluginLoadErrors.AddRange(external.Errors);

        // Connectors are grouped case-insensitively by full type name, falling back to Name when
        // FullName is null, and the first of each group is kept. Because bundled assemblies are
        // added before the external folder, a copy of MongoDbConnector found in the folder is
        // dropped in favour of the bundled one.
        var unique = connectors
            .GroupBy(c => c.GetType().FullName ?? c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        _registry = new ConnectorRegistry(unique, null);
        logger.LogInformation("DSE container engine initialized with {ConnectorCount} connectors.", _registry.AllConnectors.Count);
    }

    public IReadOnlyList<IDataSourceConnector> Connectors => _registry.AllConnectors;
    public IReadOnlyList<string> PluginLoadErrors => _pluginLoadErrors;
    /// <summary>
    /// A null connection string reaches the registry as an empty string.
    /// </summary>
    public IDataSourceConnector Resolve(DataSourceType type, string connectionString) => _registry.Resolve(type, connectionString ?? string.Empty);

    /// <summary>
    /// Load errors for this assembly are collected in a local list and then appended to the shared
    /// error list.
    /// </summary>
    private void AddAssemblyConnectors(System.Reflection.Assembly assembly, ICollection<IDataSourceConnector> target, ILogger logger)
    {
        var errors = new List<string>();
        foreach (var connector in ConnectorPluginLoader.CreateConnectors(assembly, errors, logger))
        {
            target.Add(connector);
        }
        _pluginLoadErrors.AddRange(errors);
    }
}

public static class DseServerSecurity
{
    /// <summary>
    /// Matches key=value pairs where the value is double-quoted, single-quoted, or runs up to a
    /// semicolon or whitespace. The key name is kept through the $1 group.
    /// </summary>
    private static readonly Regex ConnectionSecretRegex = new(@"(?i)(Password|Pwd|ClientSecret|Secret|Token|ApiKey|AccessKey|AccessKeyId|SecretAccessKey|SharedAccessSignature)\s*=\s*(""[^""]*""|'[^']*'|[^;\s]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches user:password@ in URIs with the listed schemes, and both parts are masked.
    /// </summary>
    private static readonly Regex UriCredentialRegex = new(@"(?i)(https?|mongodb(?:\+srv)?|redis|neo4j|bolt)://([^:/@\s]+):([^@/\s]+)@", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Constant-time API-key comparison. String.Equals exits at the first differing byte and leaks how
    // much of the submitted key is correct. Compare the full UTF-8 byte sequences instead.
    public static bool FixedTimeEquals(string? supplied, string? expected)
    {
        // Null is treated as empty, so null and "" compare equal.
        var suppliedBytes = System.Text.Encoding.UTF8.GetBytes(supplied ?? string.Empty);
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected ?? string.Empty);
        // Lengths that differ return false at once, so only equal-length inputs take the
        // content-independent comparison.
        return suppliedBytes.Length == expectedBytes.Length
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(suppliedBytes, expectedBytes);
    }
    public static string SanitizeError(string? message)
    {
        // A blank message is replaced with a generic one instead of being passed through.
        if (string.IsNullOrWhiteSpace(message)) return "The DSE connector operation failed.";
        // Key/value pairs are masked before URIs. For example, "Server=x;Password=abc;" becomes
        // "Server=x;Password=***;".
        var sanitized = ConnectionSecretRegex.Replace(message, "$1=***");
        sanitized = UriCredentialRegex.Replace(sanitized, "$1://***:***@");
        // Output is capped at 1600 characters plus "...", which makes it at most 1603 characters.
        return sanitized.Length <= 1600 ? sanitized : sanitized[..1600] + "...";
    }
}
