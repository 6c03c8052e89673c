using DataSourceExplorer;

namespace AppUpdates;

/// <summary>
/// Catalog entry describing a destination writer technology and the capabilities it supports.
/// </summary>
internal sealed record DestinationDescriptor(
    DestinationWriterTechnology Technology,
    string Capabilities,
    string ConnectionHint);

/// <summary>
/// How a destination is written: a native driver, ODBC, a REST API, an object store, files, or a
/// gateway.
/// </summary>
internal enum DestinationWriterTechnology
{
    Native,
    Odbc,
    RestApi,
    ObjectStore,
    File,
    Gateway
}
