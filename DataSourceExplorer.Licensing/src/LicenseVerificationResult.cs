/*
 * Outcome of Verify: on success IsValid is true, Payload is set and ErrorMessage is empty.
 */
namespace DataSourceExplorer.Licensing;

public sealed class LicenseVerificationResult
{
    public bool IsValid { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;

    public LicensePayload? Payload { get; init; }
}
