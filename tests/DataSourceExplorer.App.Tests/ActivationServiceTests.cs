using System.Security.Cryptography;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.App.Tests;

/// <summary>
/// Behind the licence wall: no vendor public key ships, so the service refuses every token. The key
/// pair here only signs a token; it never reaches the app.
/// </summary>
[Collection("Settings folder")]
public class ActivationServiceTests
{
    [Fact]
    public void Tokens_are_refused_and_nothing_is_kept()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dse-data").FullName);
        var service = ActivationService.Instance;
        Assert.False(File.Exists(ActivationService.PublicKeyFilePath));
        Assert.Matches("^([0-9A-F]{4}-){4}[0-9A-F]{4}$", service.CurrentMachineCode);

        using var foreignKey = RSA.Create(2048);
        var foreignToken = LicenseTokenUtility.Issue(new LicensePayload
        {
            MachineCode = service.CurrentMachineCode,
            Kind = LicenseKind.Permanent,
            Runtime = LicenseRuntime.Windows,
            ExpiresUtc = DateTimeOffset.UtcNow.AddDays(100)
        }, foreignKey.ExportPkcs8PrivateKeyPem());
        var changes = 0;
        service.LicenseChanged += (_, _) => changes++;

        foreach (var token in new[] { "", "DSE1.garbled", foreignToken })
        {
            Assert.False(service.RegisterToken(token).IsValid);
            Assert.False(File.Exists(service.GetLicenseFilePath()));
        }
        Assert.Equal(0, changes);
        Assert.False(service.GetStoredLicenseStatus().IsValid);
        Assert.False(service.HasAiEntitlement);

        // A token left on disk is read, still refused, and gone after clearing.
        Directory.CreateDirectory(Path.GetDirectoryName(service.GetLicenseFilePath())!);
        File.WriteAllText(service.GetLicenseFilePath(), foreignToken);
        Assert.Contains("public key", service.GetStoredLicenseStatus().ErrorMessage);
        service.ClearStoredToken();
        Assert.False(File.Exists(service.GetLicenseFilePath()));
        Assert.Equal(1, changes);
        Assert.Equal("No licence is registered on this machine.", service.GetStoredLicenseStatus().ErrorMessage);
    }
}
