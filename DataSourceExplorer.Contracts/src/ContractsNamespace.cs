namespace DataSourceExplorer.Contracts
{
    /// <summary>
    /// Connectors and plugins import DataSourceExplorer.Contracts. Other assemblies see a namespace
    /// only through a public type in it, so this marker declares it in the contracts assembly.
    /// </summary>
    public static class ContractsAssembly
    {
    }
}
