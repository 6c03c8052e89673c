/*
 * Plain settable record of one stored catalog selection: the TableKey parts as strings plus the
 * chosen field names, with Fields starting as an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DataSourceExplorer.Services;

public sealed class CatalogSelectionItem
{
    public string? RootNodeName { get; set; }

    public string? DataSourceName { get; set; }

    public string? DataSourceType { get; set; }

    public string? ConnectionKey { get; set; }

    public string? TableKind { get; set; }

    public string? Schema { get; set; }

    public string? Name { get; set; }

    public List<string> Fields { get; set; } = new();
}
