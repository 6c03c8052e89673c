using DataSourceExplorer.Licensing;

namespace AppUpdates;

/// <summary>
/// Releases manifest schema.
/// </summary>
internal sealed class ReleaseFeed
{
    /// <summary>
    /// Defaults to 1 when the manifest has no schema field.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public DateTimeOffset? GeneratedUtc { get; set; }

    /// <summary>
    /// Empty, never null, when the manifest lists no releases.
    /// </summary>
    public List<ReleaseEntry> Releases { get; set; } = new();
}

/// <summary>
/// One release entry in the manifest; Runtime, Channel and PackageType default to the
/// self-contained, stable and distribution values when the manifest omits them.
/// </summary>
internal sealed class ReleaseEntry
{
    /// <summary>Product version.</summary>
    public string Version { get; set; } = string.Empty;

    public string Edition { get; set; } = string.Empty;

    public string Runtime { get; set; } = ProductDistribution.RuntimeSelfContained;

    /// <summary>
    /// PRODUCT_SKU of the edition channel this descriptor belongs to.
    /// </summary>
    public string ProductSku { get; set; } = string.Empty;

    /// <summary>Package stream.</summary>
    public string Channel { get; set; } = ProductDistribution.ChannelStable;

    public string PackageType { get; set; } = ProductDistribution.PackageTypeDistribution;

    public int TransitionProtocol { get; set; }

    /// <summary>Download URL for the update package.</summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>Expected package SHA-256.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Null when the manifest gives no publish time; DisplayLabel then shows the bare version,
    /// otherwise e.g. "2.1.0, 2024-05-03" in UTC-offset date form.
    /// </summary>
    public DateTimeOffset? PublishedUtc { get; set; }

    public string ReleaseNotes { get; set; } = string.Empty;

    /// <summary>Zip file name of the package.</summary>
    public string PackageFileName { get; set; } = string.Empty;

    /// <summary>
    /// Zero when the manifest gives no size.
    /// </summary>
    public long PackageSizeBytes { get; set; }

    /// <summary>Short display form used in update dialogs.</summary>
    public string DisplayLabel => PublishedUtc is null
        ? Version
        : $"{Version}, {PublishedUtc.Value:yyyy-MM-dd}";

    public override string ToString() => DisplayLabel;
}
