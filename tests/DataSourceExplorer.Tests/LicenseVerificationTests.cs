using System.Security.Cryptography;
using DataSourceExplorer.Licensing;

namespace DataSourceExplorer.Tests;

/// <summary>
/// The verifier's rules, with a key pair made here; neither key leaves the test.
/// </summary>
public class LicenseVerificationTests
{
    /// <summary>
    /// A new pair each run. The private key is used only by Issue.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// A fixed issue time makes every day offset exact.
    /// </summary>
    private static readonly DateTimeOffset Issued = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static string Issue(LicenseKind kind = LicenseKind.Permanent, int days = 300, LicenseEdition edition = LicenseEdition.Standard, LicenseRuntime runtime = LicenseRuntime.Container) =>
        LicenseTokenUtility.Issue(new LicensePayload
        {
            MachineCode = "MACHINE-1",
            Kind = kind,
            Edition = edition,
            Runtime = runtime,
            IssuedUtc = Issued,
            ExpiresUtc = Issued.AddDays(days)
        }, Key.ExportPkcs8PrivateKeyPem());

    /// <summary>
    /// The machine code is issued as "MACHINE-1" but checked as "machine-1", so the comparison
    /// ignores case. The check time is Issued plus dayOfUse.
    /// </summary>
    private static LicenseVerificationResult Verify(string token, int dayOfUse = 10, LicenseEdition edition = LicenseEdition.Standard, LicenseRuntime runtime = LicenseRuntime.Container, string machine = "machine-1") =>
        LicenseTokenUtility.Verify(token, PublicKey, machine, Issued.AddDays(dayOfUse), edition, runtime);

    [Fact]
    public void A_good_token_verifies_for_its_machine_edition_and_runtime()
    {
        var result = Verify(Issue());
        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(Issued.AddDays(300), result.Payload!.ExpiresUtc);
        // Both covers either runtime.
        Assert.True(Verify(Issue(runtime: LicenseRuntime.Both), runtime: LicenseRuntime.Windows).IsValid);
    }

    [Fact]
    public void Tokens_for_another_machine_edition_or_runtime_or_tampered_are_refused()
    {
        Assert.False(Verify(Issue(), machine: "MACHINE-2").IsValid);
        Assert.False(Verify(Issue(), edition: LicenseEdition.Ai).IsValid);
        Assert.False(Verify(Issue(), runtime: LicenseRuntime.Windows).IsValid);
        // The desktop's default verification asks for Windows: a container licence does not pass it.
        Assert.False(LicenseTokenUtility.Verify(Issue(), PublicKey, "MACHINE-1", Issued.AddDays(1)).IsValid);

        var parts = Issue().Split('.');
        var forged = Issue(edition: LicenseEdition.Ai).Split('.')[1];
        // This keeps the first token's header and signature but takes the other token's payload,
        // so the signature no longer matches.
        Assert.False(Verify(string.Join(".", parts[0], forged, parts[2])).IsValid);
        // A public key from another pair fails the signature check.
        Assert.False(LicenseTokenUtility.Verify(Issue(), RSA.Create(2048).ExportSubjectPublicKeyInfoPem(), "MACHINE-1", Issued.AddDays(1), requiredRuntime: LicenseRuntime.Container).IsValid);
    }

    [Fact]
    public void A_trial_expires_after_fourteen_days_whatever_it_claims()
    {
        var trial = Issue(LicenseKind.Temporary, days: 30);
        Assert.True(Verify(trial, dayOfUse: 13).IsValid);
        var expired = Verify(trial, dayOfUse: 15);
        Assert.False(expired.IsValid);
        // The payload reports expiry as Issued plus 14 days, even though 30 were claimed.
        Assert.Equal(Issued.AddDays(14), expired.Payload!.ExpiresUtc);
        // A permanent licence's maintenance is capped at one year.
        Assert.False(Verify(Issue(days: 500), dayOfUse: 366).IsValid);
    }
}
