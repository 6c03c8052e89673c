namespace DataSourceExplorer.AI;

/// <summary>The relational design modes the advisor drafts (OutputTargetDefinition.NormalizationMode).</summary>
public static class NormalizationMode
{
    public const string Raw = "Raw";
    public const string ThreeNF = "3NF";
    public const string BoyceCoddNormalForm = "BCNF";
}

public static class AiTypeNames
{
    /// <summary>The key column name the drafts look for when no field is marked as the key.</summary>
    public const string IntIdColumnName = "Id";
}

public static class AiDefaultNames
{
    public const string UnnamedObject = "Unnamed";
}

public static class RelationshipCardinality
{
    public const string ManyToOne = "ManyToOne";
}

/// <summary>Why a drafted relationship exists (OutputTargetRelationshipDefinition.Basis).</summary>
public static class RelationshipBasis
{
    public const string SourceReferenceImplementation = "SourceReference";
}

public static class NormalizationStrategyNames
{
    public const string RepeatedValueSplit = "RepeatedValueSplit";
}

/// <summary>The relational destinations as DataSourceRegistry names them (its SQL Server and MySQL presets).</summary>
public static class PlatformNames
{
    public static string SqlServer => Localization.ResourceStrings.eD();
    public static string MySqlMariaDb => Localization.ResourceStrings.eJ();
}
