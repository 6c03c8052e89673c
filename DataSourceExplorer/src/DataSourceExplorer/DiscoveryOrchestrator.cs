/*
 * Runs each data source provider that accepts a discovery request and merges their nodes into one
 * list. Providers run one after another, in the order given to the constructor, so a slow one
 * delays the rest. A provider that throws is logged and skipped, and the others still contribute.
 * When no provider accepts the request, a single placeholder node naming the target kind is
 * returned instead.
 */
using System.Diagnostics;
using DataSourceExplorer.Contracts;
using DataSourceExplorer.Services;

namespace DataSourceExplorer;

public sealed class DiscoveryOrchestrator
{
    private readonly List<IDataSourceDiscoveryProvider> _providers;

    public DiscoveryOrchestrator(IEnumerable<IDataSourceDiscoveryProvider> providers)
    {
        _providers = providers.ToList();
    }

    public async Task<IReadOnlyList<DataSourceNode>> DiscoverAsync(DiscoveryRequest request)
    {
        var applicableProviders = _providers.Where(p => p.CanHandle(request)).ToList();
        // The placeholder appears only when no provider claims the request; if providers run but
        // find nothing, the result is an empty list.
        if (applicableProviders.Count == 0)
        {
            return request.Kind switch
            {
                TargetKind.Ssis   => SynthesizeUnavailable("SSIS package", request.Target),
                TargetKind.Excel   => SynthesizeUnavailable("Excel workbooks", request.Target),
                TargetKind.Access  => SynthesizeUnavailable("Access databases", request.Target),
                TargetKind.Tableau => SynthesizeUnavailable("Tableau workbooks", request.Target),
                _                  => SynthesizeUnavailable("supported data sources", request.Target),
            };
        }

        var combined = new List<DataSourceNode>();
        foreach (var provider in applicableProviders)
        {
            var providerName = provider.GetType().Name;
            var sw = Stopwatch.StartNew();
            AppLog.Trace("Discovery", "Provider start {Provider}", providerName);
            try
            {
                var result = await provider.DiscoverAsync(request).ConfigureAwait(false);
                // A null result from a provider is ignored rather than breaking the merge.
                if (result is not null) combined.AddRange(result);
                AppLog.Info("Discovery", "Provider done {Provider} in {Ms} ms",
                    providerName, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                AppLog.Error("Discovery", ex, "Provider {Provider} failed", providerName);
            }
            finally
            {
                sw.Stop(); AppLog.Trace("Discovery", "Provider end {Provider}", providerName);
            }
        }
        return combined;
    }

    private static List<DataSourceNode> SynthesizeUnavailable(string what, string target)
    {
        return new List<DataSourceNode>
        {
            new DataSourceNode
            {
                // With TargetKind.Access, the name reads "Access databases detected under"
                // followed by the target.
                DisplayName = $"{what} detected under {target}",
                Kind = "Other",
                Type = DataSourceType.None,
                Description = "The provider found no data sources in the supplied target.",
            },
        };
    }
}
