namespace DataSourceExplorer;

/// <summary>Tree icons: Segoe MDL2 Assets glyphs.</summary>
public static class IconGlyphs
{
    public const string Datasource = "\uE968";
    public const string Database = "\uE8F1";
    public const string Oracle = "\uE8F1";
    public const string Sqlite = "\uE7C3";
    public const string EmbeddedDatabase = "\uE7C3";
    public const string Excel = "\uE8A5";
    public const string File = "\uE8A5";
    public const string Cloud = "\uE753";
    public const string NoSql = "\uE8FD";
    public const string Mongo = "\uE8FD";
    public const string Redis = "\uE945";
    public const string TimeSeries = "\uE9D9";
    public const string Driver = "\uE943";
    public const string Table = "\uE80A";
    public const string PinoutPrimaryKey = "\uE8D7";
    public const string PinoutForeignKey = "\uE71B";
    public const string PinoutUnique = "\uE734";
    public const string PinoutScalar = "\uE8EC";
    public const string PinoutField = "\uE8EC";
}

/// <summary>Node properties that choose a node's glyph: an explicit glyph, or a key role (PK, FK, UK).</summary>
public static class PinoutMetadataKeys
{
    public const string NodeIcon = "pinout.icon";
    public const string NodeRole = "pinout.role";
}

public static class FilePropertyNames
{
    public const string FileType = nameof(FileType);
}

/// <summary>Theme brushes of schema nodes (Themes/Colors.*.xaml).</summary>
public static class PreferenceColorResources
{
    public const string SchemaFallbackKey = "SchemaNodeBackgroundBrush";
    public const string SchemaNodeForegroundKey = "SchemaNodeForegroundBrush";
}

/// <summary>Node kinds some providers give their nodes, beside NodeKinds.</summary>
public static class DataSourceNodeKind
{
    public const string Root = nameof(Root);
    public const string Table = nameof(Table);
    public const string Column = nameof(Column);
    public const string Placeholder = nameof(Placeholder);
    public const string DataTable = nameof(DataTable);
}
