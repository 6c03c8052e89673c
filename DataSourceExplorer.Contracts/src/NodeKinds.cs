/*
 * Holds the string values for DataSourceNode.Kind, whose default is DataSource; these strings are
 * what gets compared, not the field names.
 */
namespace DataSourceExplorer
{
    /// <summary>Central constants for TreeView node kinds.</summary>
    public static class NodeKinds
    {
        public const string DataSource = "datasource";

        public const string Group        = "group";         // Container-Knoten (z. B. Tables, Columns, ...)
        /// <summary>
        /// Each group value starts with "group", so a prefix test on "group" matches all four group
        /// kinds.
        /// </summary>
        public const string GroupTables  = "group_tables";
        public const string GroupColumns = "group_columns";
        public const string GroupGraphs  = "group_graphs";

        public const string Table  = "table";
        public const string Graph  = "graph";
        public const string Column = "column";

        public const string Placeholder = "placeholder";   // Dummy-Knoten
    }
}
