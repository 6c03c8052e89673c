/*
 * Gathers the output composer's string constants in two groups: literal values used as they stand
 * (separators, default names, regex patterns, neutral kinds and duplicate-handling modes), and
 * text keys whose nameof values equal their own identifiers. DataFileOutputWriter adds the single
 * object type used for data files.
 */
namespace DataSourceExplorer;

/// <summary>
/// The output target composer's names, patterns and separators, and its text keys (a key's value is its key in
/// Strings).
/// </summary>
public static class AppSettings
{
    public const string Empty = "";
    public const string Pipe = "|";
    /// <summary>Between a table and a field, and a schema and a table.</summary>
    public const string TablesPath = ".";
    public const string TargetNameIndexSeparator = " ";
    public const string DefaultNameConflictSeparator = "_";
    public const string DefaultTargetNamePrefix = "Target";
    public const string DefaultExtractedObjectName = "Field";
    public const string DefaultObjectNameDefaultPrefix = "Object";
    public const string DefaultObjectNamePrefixPattern = "^";
    /// <summary>
    /// Matches a name's trailing digits, optionally followed by an underscore and more digits, as
    /// 12_3 in Object12_3; because every part is optional, a name with no digits still gets a
    /// zero-length match at its end.
    /// </summary>
    public const string DefaultObjectNameDigitSuffixPattern = @"\d*(_\d+)?$";
    /// <summary>
    /// Matches a leading identifier and its dot, as dbo. in dbo.Orders; a first part that starts
    /// with a digit or contains other characters does not match.
    /// </summary>
    public const string SecondPassTopLevelSchemaQualifierRegex = @"^[A-Za-z_][A-Za-z0-9_]*\.";
    public const string AiGeneratedNeutralTableKind = "TABLE";
    public const string AiGeneratedNeutralDocumentKind = "Collection";
    public const string AiGeneratedNeutralDataSourceName = "Documents";
    /// <summary>
    /// These are plain stored values, unlike the keys below, and the default duplicate handling is
    /// the literal Skip.
    /// </summary>
    public const string OutputDuplicateHandlingDefault = "Skip";
    public const string OutputDuplicateHandlingRenameValue = "Rename";
    public const string DuplicateModeReplace = "Replace";

    /// <summary>
    /// nameof makes each value its own identifier, so OutputDuplicateHandlingRename is the key
    /// OutputDuplicateHandlingRename while the mode value is Rename; renaming a constant changes
    /// the key it looks up.
    /// </summary>
    public const string OutputDuplicateHandlingSkip = nameof(OutputDuplicateHandlingSkip);
    public const string OutputDuplicateHandlingRename = nameof(OutputDuplicateHandlingRename);
    public const string OutputObjectDuplicateReplace = nameof(OutputObjectDuplicateReplace);
    public const string OutputTargetDefaultNamePrefix = nameof(OutputTargetDefaultNamePrefix);
    public const string OutputTargetDefaultName = nameof(OutputTargetDefaultName);
    public const string OutputObjectDefaultName = nameof(OutputObjectDefaultName);
    public const string OutputTargetObjectLabel = nameof(OutputTargetObjectLabel);
    public const string OutputTargetMappingLabel = nameof(OutputTargetMappingLabel);
    public const string OutputValidationReady = nameof(OutputValidationReady);
    public const string OutputValidationIssues = nameof(OutputValidationIssues);
    public const string OutputValidationDuplicateTargetName = nameof(OutputValidationDuplicateTargetName);
    public const string OutputValidationNoObjects = nameof(OutputValidationNoObjects);
    public const string OutputValidationNameTarget = nameof(OutputValidationNameTarget);
    public const string OutputValidationDuplicateObjectName = nameof(OutputValidationDuplicateObjectName);
    public const string OutputValidationNoMappingsData = nameof(OutputValidationNoMappingsData);
    public const string OutputValidationNoMappingsTarget = nameof(OutputValidationNoMappingsTarget);
    public const string OutputValidationMissingSourceData = nameof(OutputValidationMissingSourceData);
    public const string OutputValidationMissingSourceTarget = nameof(OutputValidationMissingSourceTarget);
    public const string OutputValidationDuplicateMappingTarget = nameof(OutputValidationDuplicateMappingTarget);
    public const string OutputValidationDuplicateMappingSource = nameof(OutputValidationDuplicateMappingSource);
}

/// <summary>The object type of a data file (a document written whole), as opposed to a table of mapped fields.</summary>
public static class DataFileOutputWriter
{
    public const string DataObjectType = "Data";
}
