/*
 * Carries the advisor's output as plain data: AiAnalysisResult holds the profiled sources, two
 * overlap lists, the destination recommendation, migration steps and an optional provider
 * narrative. Each source profile owns its objects, and each object owns its fields, so the object
 * and field totals are summed down that tree on every read rather than stored. Most properties are
 * init-only, while AiNarrative and ProfileNote can be set after construction, and every list
 * starts empty instead of null.
 */
namespace DataSourceExplorer.AI;

/// <summary>The advisor's analysis: source profiles, overlaps, the recommended split and the migration plan.</summary>
public sealed class AiAnalysisResult
{
    public List<AiSourceProfile> Sources { get; init; } = new();
    /// <summary>Overlaps above the strong threshold.</summary>
    public List<AiOverlapFinding> Overlaps { get; init; } = new();
    /// <summary>Every scored pair worth a look, strong ones included.</summary>
    public List<AiOverlapFinding> OverlapCandidates { get; init; } = new();
    public AiArchitectureRecommendation Architecture { get; init; } = new();
    /// <summary>
    /// These are the analysis's own steps; the provider's steps are kept in a separate list,
    /// AiNarrative.MigrationSteps.
    /// </summary>
    public List<string> MigrationSteps { get; init; } = new();
    /// <summary>The provider's narrative, added after the analysis when AI is used.</summary>
    public AiNarrativeResult? AiNarrative { get; set; }
    /// <summary>
    /// Stamped with the local time and offset at the moment this object is constructed.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.Now;

    public int SourceCount => Sources.Count;
    /// <summary>
    /// The counts are recomputed from the lists on each read; for two sources with 3 and 4 fields,
    /// FieldCount is 7, reached through each source's own FieldCount.
    /// </summary>
    public int ObjectCount => Sources.Sum(s => s.Objects.Count);
    public int FieldCount => Sources.Sum(s => s.FieldCount);
}

public sealed class AiSourceProfile
{
    public string SourceName { get; init; } = string.Empty;
    public DataSourceType SourceType { get; init; }
    public string ConnectorName { get; init; } = string.Empty;
    public bool ConnectionConfigured { get; init; }
    /// <summary>
    /// Get-only, so the list cannot be replaced; a profile is filled by adding objects to it, and
    /// FieldCount follows whatever it holds.
    /// </summary>
    public List<AiObjectProfile> Objects { get; } = new();
    public string ProfileNote { get; set; } = string.Empty;
    public int FieldCount => Objects.Sum(o => o.Fields.Count);
}

public sealed class AiObjectProfile
{
    public string Name { get; init; } = string.Empty;
    public string Schema { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public List<AiFieldProfile> Fields { get; init; } = new();
    /// <summary>
    /// Joins schema and name with a dot, so schema dbo and name Orders give dbo.Orders; a blank or
    /// whitespace-only schema yields the bare name.
    /// </summary>
    public string QualifiedName => string.IsNullOrWhiteSpace(Schema) ? Name : Schema + "." + Name;
}

public sealed class AiFieldProfile
{
    public string Name { get; init; } = string.Empty;
    public string DataType { get; init; } = string.Empty;
    public bool IsNullable { get; init; }
    public bool IsPrimaryKey { get; init; }
    public bool IsForeignKey { get; init; }
    /// <summary>"Table.Column" the field refers to, or empty.</summary>
    public string References { get; init; } = string.Empty;
}

public sealed class AiOverlapFinding
{
    public string SourceA { get; init; } = string.Empty;
    public string ObjectA { get; init; } = string.Empty;
    public string SourceB { get; init; } = string.Empty;
    public string ObjectB { get; init; } = string.Empty;
    /// <summary>0 to 1.</summary>
    public double Score { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public sealed class AiArchitectureRecommendation
{
    public string LogicalModel { get; init; } = string.Empty;
    public double Confidence { get; init; }
    public string Reasoning { get; init; } = string.Empty;
    public List<AiDestinationRecommendation> Destinations { get; init; } = new();
}

public sealed class AiDestinationRecommendation
{
    public int Rank { get; init; }
    public string TargetSystem { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public double Score { get; init; }
    public string Reason { get; init; } = string.Empty;
}

/// <summary>The AI provider's narrative over an analysis.</summary>
public sealed class AiNarrativeResult
{
    public string ExecutiveSummary { get; init; } = string.Empty;
    public string LogicalModelReasoning { get; init; } = string.Empty;
    public List<string> RepetitionInsights { get; init; } = new();
    public List<string> DestinationReasoning { get; init; } = new();
    public List<string> Risks { get; init; } = new();
    public List<string> MigrationSteps { get; init; } = new();
}

public sealed class AiProgress
{
    public int Percent { get; init; }
    public string Message { get; init; } = string.Empty;
}
