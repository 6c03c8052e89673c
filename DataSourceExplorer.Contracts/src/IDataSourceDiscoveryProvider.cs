/*
 * A provider is chosen by CanHandle for a DiscoveryRequest, and DiscoverAsync returns the
 * DataSourceNode trees found for it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataSourceExplorer {
    public interface IDataSourceDiscoveryProvider
    {
        string Name { get; }      // e.g. «Local (WMI)», «FolderScan», ...
        bool CanHandle(DiscoveryRequest request);
        Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request);
    }
}
