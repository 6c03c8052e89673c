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
    }
}
