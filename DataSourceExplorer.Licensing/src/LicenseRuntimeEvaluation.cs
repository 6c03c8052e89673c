/*
 * Result of LicenseRuntimePolicy.Evaluate: the state, the effective expiry and the time left, with
 * IsExpired as a shorthand.
 */
namespace DataSourceExplorer.Licensing;

public readonly record struct LicenseRuntimeEvaluation(
    LicenseRuntimeState State,
    DateTimeOffset? ExpiresUtc,
    TimeSpan Remaining)
{
    public bool IsExpired
    {
        get { return State == LicenseRuntimeState.Expired; }
    }
}
