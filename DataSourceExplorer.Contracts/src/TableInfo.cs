namespace DataSourceExplorer
{
    public sealed class TableInfo
    {
        public required string Name { get; init; }
        public string Schema { get; init; } = "";
        /// <summary>
        /// Kind defaults to "TABLE" when a connector sets nothing.
        /// </summary>
        public string Kind   { get; init; } = "TABLE"; // TABLE/VIEW/SYNONYM
        /// <summary>The object a member belongs to (a Db2 program or file), when the connector says.</summary>
        public string? Parent { get; init; }
    }
}
