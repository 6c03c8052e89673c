using System.Reflection;

namespace DataSourceExplorer;

/// <summary>The running app's version, from the assembly's informational version (build metadata dropped).</summary>
public static class Version
{
    public static string AppVersion { get; } =
        (typeof(Version).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0").Split('+')[0];
}
