namespace DataSourceExplorer;

/// <summary>The schema graph of a generated deployable, as the run results show it.</summary>
public sealed class DeployableSchemaGraphDocument
{
    public string Subtitle { get; init; } = string.Empty;
}

/// <summary>One source object selected into a deployable run's schema catalog.</summary>
internal sealed class DeployableSchemaSelectionModel
{
}

/// <summary>A deployable run's summary, read back from its output folder.</summary>
internal sealed class DeployableRunSummaryModel
{
}
