namespace DataSourceExplorer;

/// <summary>
/// Texts and keys of the explorer tree and the main window. A localization key's value is its key
/// in Localization/Strings.resx; node property keys are their own names; the rest is plain text.
/// </summary>
public static class AppTextKeys
{
    // Localization keys.
    public const string ConfirmRemove = nameof(ConfirmRemove);
    public const string CustomDataGroupDescription = nameof(CustomDataGroupDescription);
    public const string CustomDataSource = nameof(CustomDataSource);
    public const string GetStartedTitle = nameof(GetStartedTitle);
    public const string RemoveCustomDataSource = nameof(RemoveCustomDataSource);
    public const string StatusCustomDataSourceAdded = nameof(StatusCustomDataSourceAdded);
    public const string StatusCustomDataSourceRemoved = nameof(StatusCustomDataSourceRemoved);
    public const string StatusCustomDataSourceUpdated = nameof(StatusCustomDataSourceUpdated);
    public const string Unknown = nameof(Unknown);
    public const string XGroupHeaderFormat = nameof(XGroupHeaderFormat);

    /// <summary>Endpoint status tokens, also localization keys.</summary>
    public const string Connected = nameof(Connected);
    public const string NotConnected = nameof(NotConnected);

    // Node property keys.
    /// <summary>Marks a user-added (custom) source; its value is bool.TrueString.</summary>
    public const string IsCustom = nameof(IsCustom);
    // The custom source window reads the configured and detected type, status and evidence under these names.
    public const string ConfiguredType = "CustomSourceConfiguredType";
    public const string ConnectionString = nameof(ConnectionString);
    public const string CustomSourceId = nameof(CustomSourceId);
    public const string DetectedFilePath = nameof(DetectedFilePath);
    public const string DetectedHost = nameof(DetectedHost);
    public const string DetectedNamedDetectedType = nameof(DetectedNamedDetectedType);
    public const string DetectedPort = nameof(DetectedPort);
    public const string DetectedType = "CustomSourceDetectedType";
    public const string DetectionEvidence = "CustomSourceDetectionEvidence";
    public const string DetectionReachable = nameof(DetectionReachable);
    public const string DetectionStatus = "CustomSourceDetectionStatus";
    public const string File = nameof(File);
    public const string GroupingColumn = nameof(GroupingColumn);
    public const string RuleId = nameof(RuleId);
    public const string XCategory = nameof(XCategory);
    public const string CustomDataSourceId = "custom-data-sources";

    // Node kinds: the custom sources group and the sources in it.
    public const string ExplorerNodeKindGroup = NodeKinds.Group;
    public const string DataSourceType = NodeKinds.DataSource;

    // Source type names, as DataSourceType.ToString() gives them.
    public const string AccessSource = nameof(DataSourceExplorer.DataSourceType.Access);
    public const string ExcelSource = nameof(DataSourceExplorer.DataSourceType.Excel);
    public const string FileSource = nameof(DataSourceExplorer.DataSourceType.File);

    /// <summary>The help topic shown when no other applies.</summary>
    public const string HelpAbout = "about";

    // Column names of the data catalog export.
    public const string MvmColSourceName = "SourceName";
    public const string MvmColSourceType = "SourceType";
    public const string MvmColTableName = "TableName";
    public const string MvmColFieldName = "FieldName";
    public const string MvmColDataType = "DataType";
    public const string MvmColNullable = "Nullable";
    public const string MvmColIsPrimaryKey = "IsPrimaryKey";
    public const string MvmColIsForeignKey = "IsForeignKey";
    public const string MvmColIsForeignKeyReference = "ForeignKeyReference";
    public const string True = "True";
    public const string False = "False";

    // Plain texts.
    public const string ActionGenerateGraph = "Generating a graph for ";
    public const string EpisodeSep = " · ";
    public const string HostPortSeparator = ":";
    public const string ErrorPrefix = "Error: ";
    public const string ErrSelectDataSourceNode = "Select a data source node first.";
    public const string GraphTitle = "Graph";
    // The detail of any source that answered its connection test, a workbook, a database or a folder.
    public const string ExcelStatusConnected = "Reachable.";
    public const string ExcelStatusConnectionCheckFailed = "The workbook could not be checked.";
    public const string NotConnectedDetail = "Not reachable.";
    public const string MvmLogOpenGetStartedWindow = "Opening the Get Started window failed.";
    public const string MvmLogRemoveAllDataCatalogRows = "Removing all data catalog rows failed.";
    public const string MvmLogRemoveSelectedDataCatalogRow = "Removing the selected data catalog row failed.";
}
