/*
 * Immutable record bundling one connector preset's naming, defaults, badge and allowed object
 * types.
 */
using System.Collections.Generic;
using DataSourceExplorer;

namespace AppUpdates
{
    internal sealed record ConnectorProfile(string Name, string Category, string DefaultObjectType, DataSourceType DataSourceType, string DefaultPort, string Badge, IReadOnlyList<string> ObjectTypes);
}
