using DataSourceExplorer;

namespace AppUpdates;

/// <summary>
/// Catalog entry describing a destination writer technology and the capabilities it supports.
/// </summary>
internal sealed record DestinationDescriptor(
    DestinationWriterTechnology Technology,
    string Capabilities,
    string ConnectionHint);
