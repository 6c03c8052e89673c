namespace DataSourceExplorer;

/// <summary>The product's names: Name for its folders, DataSourceExplorer for people.</summary>
public static class CompanyBranding
{
    public const string Name = "DataSourceExplorer";
    public const string DataSourceExplorer = "Data Source Explorer";
}

public static class BuildMetadata
{
    public static string ApplicationVersion => Version.AppVersion;
}
