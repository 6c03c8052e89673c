namespace DataSourceExplorer;

/// <summary>The schema graph of a generated deployable, as the run results show it.</summary>
public sealed class DeployableSchemaGraphDocument
{
    public string Subtitle { get; init; } = string.Empty;
}
