namespace DataSourceExplorer;

/// <summary>Bracket quoting of SQL identifiers for the preview queries.</summary>
public static class IdentifierUtility
{
    /// <summary>[name], with a closing bracket inside the name doubled.</summary>
    public static string QuoteSqlServerName(string name) => "[" + (name ?? string.Empty).Replace("]", "]]") + "]";

    /// <summary>[name], as given.</summary>
    public static string QuoteBracket(string name) => "[" + name + "]";
}
