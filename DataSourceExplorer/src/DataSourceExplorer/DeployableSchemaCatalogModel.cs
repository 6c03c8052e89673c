/*
 * Holds schema selections, starting as an empty list so a catalog without any entries is never
 * null.
 */
using System.Collections.Generic;

namespace DataSourceExplorer;

internal sealed class DeployableSchemaCatalogModel
{
    public List<DeployableSchemaSelectionModel> Selections { get; set; } = [];
}
