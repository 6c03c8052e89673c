/*
 * Discovers connector plugins in a folder. Each top-level DLL is loaded into its own
 * non-collectible load context. Every concrete IDataSourceConnector type in it is created through
 * its parameterless constructor, and the instances are gathered along with per-file and per-type
 * error strings. LoadFromFolder drives the loop and hands each loaded assembly to
 * CreateConnectors, which can also be called directly on any assembly. Failures never stop the
 * scan; they only add to the error list and the optional log.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace DataSourceExplorer.Server.Services;

internal sealed class ConnectorPluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;

    public ConnectorPluginLoadContext(string pluginPath) : base(isCollectible: false) => _resolver = new AssemblyDependencyResolver(pluginPath);

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Returning null defers to the default context, so plugins share the host's contract
        // types; a private copy would make the IDataSourceConnector check in CreateConnectors
        // reject every type from that plugin.
        if (string.Equals(assemblyName.Name, "DataSourceExplorer.Contracts", StringComparison.OrdinalIgnoreCase))
            return null; // Use the host contract assembly rather than a per-plugin copy.

        // Resolves through the plugin's own dependency manifest; an unresolved name returns null
        // and falls back to the default context.
        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        return path is not null ? LoadFromAssemblyPath(path) : null;
    }
}

public sealed class ConnectorPluginLoadResult
{
    public List<IDataSourceConnector> Connectors { get; } = new();
    public List<string> Errors { get; } = new();
}

public static class ConnectorPluginLoader
{
    public static ConnectorPluginLoadResult LoadFromFolder(string? folder, ILogger? logger = null)
    {
        var result = new ConnectorPluginLoadResult();
        // A null, blank or nonexistent folder yields an empty result rather than an error.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return result;
        foreach (var file in Directory.EnumerateFiles(folder, "*.dll", SearchOption.TopDirectoryOnly))
        {
            try
            {
                var context = new ConnectorPluginLoadContext(Path.GetFullPath(file));
                // The context is held in the static list for the life of the process; entries are
                // never removed.
                Contexts.Add(context);
                var assembly = context.LoadFromAssemblyPath(Path.GetFullPath(file));
                result.Connectors.AddRange(CreateConnectors(assembly, result.Errors, logger));
            }
            catch (Exception ex)
            {
                // Error text is the file name, the exception type name and the message, so one bad
                // DLL is reported and the loop moves on to the next file.
                var error = $"{Path.GetFileName(file)}: {ex.GetType().Name}: {ex.Message}";
                result.Errors.Add(error);
                logger?.LogWarning("External connector plugin failed to load: {Plugin}: {ErrorType}", Path.GetFileName(file), ex.GetType().Name);
            }
        }
        return result;
    }

    public static IReadOnlyList<IDataSourceConnector> CreateConnectors(Assembly assembly, ICollection<string>? errors = null, ILogger? logger = null)
    {
        var connectors = new List<IDataSourceConnector>();
        foreach (var type in SafeGetTypes(assembly))
        {
            // Null entries come from SafeGetTypes when some types failed to load; abstract types
            // and interfaces cannot be instantiated, so they are skipped.
            if (type is null || type.IsAbstract || type.IsInterface || !typeof(IDataSourceConnector).IsAssignableFrom(type)) continue;
            try
            {
                // Needs a public parameterless constructor; a missing or throwing constructor ends
                // up in the catch below, and the remaining types are still tried.
                if (Activator.CreateInstance(type) is IDataSourceConnector connector)
                    connectors.Add(connector);
            }
            catch (Exception ex)
            {
                var message = $"{type.FullName}: {ex.GetType().Name}: {ex.Message}";
                errors?.Add(message);
                logger?.LogWarning("Connector type failed to instantiate: {ConnectorType}: {ErrorType}", type.FullName, ex.GetType().Name);
            }
        }
        return connectors;
    }

    private static readonly List<AssemblyLoadContext> Contexts = new();

    private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
    {
        // On a partial load failure the types that did load are returned, with nulls in place of
        // the ones that failed.
        try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types; }
    }
}
