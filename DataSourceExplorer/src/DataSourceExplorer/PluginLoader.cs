/*
 * Builds a PluginCatalog from the DLLs at the top level of a folder. Files the user switched off
 * in plugins.json are only listed. Every other file is loaded into its own load context, and each
 * concrete type with a public parameterless constructor that implements either contract is
 * instantiated. The load context hands the contract assembly back to the default context, so the
 * plugin's types implement the same interface types the app checks with IsAssignableFrom. A file
 * that fails is recorded with its error, and loading moves on to the next file.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;

namespace DataSourceExplorer;

/// <summary>One plugin file as the loader found it.</summary>
public sealed class PluginEntry
{
    public required string FileName { get; init; }
    public required string FullPath { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsLoaded { get; init; }
    public int DiscoveryProviderCount { get; init; }
    public int ConnectorCount { get; init; }
    public string? Error { get; init; }
}

/// <summary>What the loader found in the plugin folder: the files and the providers and connectors they hold.</summary>
public sealed class PluginCatalog
{
    public required string PluginFolder { get; init; }
    public required string SettingsPath { get; init; }
    public List<PluginEntry> Plugins { get; } = new();
    public List<IDataSourceDiscoveryProvider> DiscoveryProviders { get; } = new();
    public List<IDataSourceConnector> Connectors { get; } = new();
    public List<string> LoadErrors { get; } = new();
    /// <summary>
    /// Counts only the entries added for switched-off files; files that failed to load are still
    /// counted as enabled.
    /// </summary>
    public int DisabledCount => Plugins.Count(plugin => !plugin.IsEnabled);
}

/// <summary>The plugin files the user switched off, by file name, kept per user.</summary>
public static class PluginSettingsStore
{
    /// <summary>
    /// Settable so the store can point at another file; the default lies under the user's local
    /// application data folder.
    /// </summary>
    public static string SettingsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataSourceExplorer", "plugins.json");

    /// <summary>
    /// Reads the file again on each call, so PluginLoader.Load reads it once per DLL.
    /// </summary>
    public static bool IsEnabled(string fileName) => !LoadDisabled().Contains(fileName);

    /// <summary>
    /// Reads the set, changes it and writes it back sorted. Adding a name that is already there, or
    /// removing one that is absent, changes nothing. Write errors are not caught here.
    /// </summary>
    public static void SetEnabled(string fileName, bool enabled)
    {
        var disabled = LoadDisabled();
        if (enabled) disabled.Remove(fileName); else disabled.Add(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(disabled.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)));
    }

    private static HashSet<string> LoadDisabled()
    {
        try
        {
            // Names are compared ignoring case. An unreadable file is logged and treated as empty,
            // which leaves every plugin enabled.
            if (File.Exists(SettingsPath))
                return new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(SettingsPath)) ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Services.AppLog.Warn("Plugins", "Plugin settings could not be read: {0}", ex.Message);
        }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Loads the plugin DLLs from the Plugins folder beside the program, each in its own load context
/// that shares the contracts with the app, and creates their discovery providers and connectors.
/// </summary>
public static class PluginLoader
{
    public static PluginCatalog LoadDefault() => Load(Path.Combine(AppContext.BaseDirectory, "Plugins"));

    public static PluginCatalog Load(string folder)
    {
        var catalog = new PluginCatalog { PluginFolder = folder, SettingsPath = PluginSettingsStore.SettingsPath };
        // A missing folder gives an empty catalog rather than an error.
        if (!Directory.Exists(folder))
            return catalog;

        foreach (var file in Directory.EnumerateFiles(folder, "*.dll", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(file);
            if (!PluginSettingsStore.IsEnabled(fileName))
            {
                // A switched-off file is not loaded, so its IsLoaded is false and both of its
                // counts are zero.
                catalog.Plugins.Add(new PluginEntry { FileName = fileName, FullPath = file, IsEnabled = false });
                continue;
            }

            // These lists are added to the catalog even when an exception stops the scan partway,
            // so instances created before the failure are kept.
            var providers = new List<IDataSourceDiscoveryProvider>();
            var connectors = new List<IDataSourceConnector>();
            string? error = null;
            try
            {
                // Each file gets a new context whose resolver reads that plugin's own dependency
                // manifest. The contexts are not collectible, so loaded plugins stay in memory.
                var assembly = new PluginLoadContext(Path.GetFullPath(file)).LoadFromAssemblyPath(Path.GetFullPath(file));
                Type?[] types;
                // When some types fail to load, the types that did load are kept, and the failed
                // ones appear as null entries that the next check skips.
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (var type in types)
                {
                    // GetConstructor(Type.EmptyTypes) finds only a public parameterless
                    // constructor, which Activator.CreateInstance needs.
                    if (type is null || type.IsAbstract || type.IsInterface || type.GetConstructor(Type.EmptyTypes) is null)
                        continue;
                    var isProvider = typeof(IDataSourceDiscoveryProvider).IsAssignableFrom(type);
                    var isConnector = typeof(IDataSourceConnector).IsAssignableFrom(type);
                    if (!isProvider && !isConnector)
                        continue;
                    // A type that implements both contracts yields one instance, which is added to
                    // both lists.
                    var instance = Activator.CreateInstance(type);
                    if (instance is IDataSourceDiscoveryProvider provider) providers.Add(provider);
                    if (instance is IDataSourceConnector connector) connectors.Add(connector);
                }
            }
            catch (Exception ex)
            {
                // Gives messages such as "X.dll: FileLoadException: <message>"; the text is stored
                // on both the entry and the catalog.
                error = $"{fileName}: {ex.GetType().Name}: {ex.Message}";
                catalog.LoadErrors.Add(error);
                Services.AppLog.Warn("Plugins", "Plugin {0} failed to load: {1}", fileName, ex.Message);
            }

            catalog.DiscoveryProviders.AddRange(providers);
            catalog.Connectors.AddRange(connectors);
            catalog.Plugins.Add(new PluginEntry
            {
                FileName = fileName,
                FullPath = file,
                IsEnabled = true,
                IsLoaded = error is null,
                DiscoveryProviderCount = providers.Count,
                ConnectorCount = connectors.Count,
                Error = error
            });
        }
        return catalog;
    }

    /// <summary>Resolves a plugin's own dependencies from its folder; the contracts come from the app.</summary>
    private sealed class PluginLoadContext(string pluginPath) : AssemblyLoadContext(isCollectible: false)
    {
        private readonly AssemblyDependencyResolver _resolver = new(pluginPath);

        /// <summary>
        /// Returning null sends the request to the default context. The contract assembly is always
        /// sent there, so the plugin and the app use the same interface types. Names the resolver
        /// cannot find fall back to the default context as well.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (string.Equals(assemblyName.Name, typeof(IDataSourceConnector).Assembly.GetName().Name, StringComparison.OrdinalIgnoreCase))
                return null;
            var path = _resolver.ResolveAssemblyToPath(assemblyName);
            return path is null ? null : LoadFromAssemblyPath(path);
        }
    }
}
