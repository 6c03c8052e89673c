/*
 * Carries the license fields that LicenseTokenUtility serializes to camelCase JSON and signs, and
 * that Verify parses back, normalizes and hands on to LicenseRuntimePolicy and
 * FormatLicenseSummary.
 */
namespace DataSourceExplorer.Licensing;

public sealed class LicensePayload
{
    public int Version { get; set; } = LicenseTokenUtility.CurrentPayloadVersion;

    public string Product { get; set; } = ProductConstants.ProductName;

    public LicenseEdition Edition { get; set; } = LicenseEdition.Standard;

    public LicenseRuntime Runtime { get; set; } = LicenseRuntime.Windows;

    /// <summary>
    /// Each new instance gets a fresh GUID written as 32 hex digits without dashes.
    /// </summary>
    public string LicenseId { get; set; } = Guid.NewGuid().ToString("N");

    public string CustomerName { get; set; } = string.Empty;

    public string MachineCode { get; set; } = string.Empty;

    public LicenseKind Kind { get; set; } = LicenseKind.Temporary;

    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? ExpiresUtc { get; set; }

    public int PermittedInstallations { get; set; } = 1;

    public string Notes { get; set; } = string.Empty;
}
