using System;
using System.Collections.Generic;

namespace DataSourceExplorer
{
    /// <summary>
    /// Kind and Type are independent: Kind says which tree level the node is, Type says which
    /// source kind it belongs to.
    /// </summary>
    public sealed class DataSourceNode                // tree node
    {
        public required string DisplayName { get; set; }         // caption in TreeView
        public string Kind { get; set; } = NodeKinds.DataSource; // "datasource","table","column"
        public required DataSourceType Type { get; init; }       // enum data source type
        public string? ConnectionString { get; set; }            // connection string
        public string Subtitle { get; set; } = ""; // (format) as second line
        public string Description { get; set; } = ""; // pure information for the right property sheet
        /// <summary>
        /// Property keys match ignoring case, so "Host" and "host" share one entry and one value.
        /// </summary>
        public Dictionary<string, string> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Children is created once and cannot be replaced, only filled.
        /// </summary>
        public List<DataSourceNode> Children { get; } = new();
    }

}
