/*
 * Classifies a payload at a given instant as expired, inside its warning window, or normal.
 */
namespace DataSourceExplorer.Licensing;

public static class LicenseRuntimePolicy
{
    public static readonly TimeSpan TemporaryWarningThreshold = TimeSpan.FromDays(7);
    public static readonly TimeSpan AnnualWarningThreshold = TimeSpan.FromDays(30);

    public static LicenseRuntimeEvaluation Evaluate(LicensePayload payload, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(payload);

        if (payload.ExpiresUtc == null)
        {
            return new LicenseRuntimeEvaluation(LicenseRuntimeState.Normal, null, TimeSpan.MaxValue);
        }

        var expiresUtc = payload.ExpiresUtc.Value;
        var remaining = expiresUtc - nowUtc;
        // An expiry exactly at nowUtc already counts as Expired, and Remaining is reported as zero
        // rather than negative.
        if (remaining <= TimeSpan.Zero)
        {
            return new LicenseRuntimeEvaluation(LicenseRuntimeState.Expired, expiresUtc, TimeSpan.Zero);
        }

        // Temporary licenses warn within 7 days and every other kind within 30, bounds inclusive:
        // a temporary license with 5 days left is WarningWindow, while a permanent one with 45
        // days left stays Normal.
        var threshold = payload.Kind == LicenseKind.Temporary
            ? TemporaryWarningThreshold
            : AnnualWarningThreshold;
        return new LicenseRuntimeEvaluation(
            remaining <= threshold ? LicenseRuntimeState.WarningWindow : LicenseRuntimeState.Normal,
            expiresUtc,
            remaining);
    }
}
