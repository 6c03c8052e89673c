namespace DataSourceExplorer;

/// <summary>Node property keys and the node kinds of SQL Server instances.</summary>
public static class Constants
{
    public const string ConnectionKey = "connection";
    public const string HostKey = "host";
    public const string NamedInstanceKind = "namedinstance";
    public const string DatabaseServerKind = "databaseserver";
    public const string ServerInstanceKind = "serverinstance";

    /// <summary>Runtime identifiers deployables are published for.</summary>
    public static class DeployableRidValues
    {
        public const string LinuxX64 = "linux-x64";
        public const string LinuxArm64 = "linux-arm64";
    }
}

public static class NodeKind
{
    public const string SqlServiceInstance = "sqlserviceinstance";
}
