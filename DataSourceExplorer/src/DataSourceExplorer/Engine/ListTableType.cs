namespace DataSourceExplorer.Engine;

/// <summary>Which kind of source object a table listing covers.</summary>
public enum ListTableType
{
    Tables
}
