using System.IO;
using System.Security.Cryptography;
using System.Text;
using DataSourceExplorer.Licensing;

namespace DataSourceExplorer.Services;

/// <summary>
/// The desktop licence: a token stored in the user's profile, verified against the vendor's public
/// key (Licensing/public-key.pem beside the program, shipped by the vendor) for this machine's code
/// and the Windows runtime. Nothing here makes or stores a key; without the vendor's public key
/// every token is refused.
/// </summary>
public sealed class ActivationService
{
    private Func<DateTimeOffset>? trustedTimeProvider;

    public static ActivationService Instance { get; } = new();

    public event EventHandler? LicenseChanged;

    /// <summary>A stable code for this machine: a hash of its machine id and name, in five groups.</summary>
    public string CurrentMachineCode { get; } = ComputeMachineCode();

    public static string PublicKeyFilePath => Path.Combine(AppContext.BaseDirectory, "Licensing", "public-key.pem");

    public string GetLicenseFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataSourceExplorer", "License", "license.key");

    /// <summary>Checks run against this clock when set (the trusted clock), else the system's.</summary>
    public void ConfigureTrustedTimeProvider(Func<DateTimeOffset>? provider) => trustedTimeProvider = provider;

    public LicenseVerificationResult GetStoredLicenseStatus(DateTimeOffset? nowUtc = null)
    {
        var path = GetLicenseFilePath();
        return File.Exists(path)
            ? Verify(File.ReadAllText(path).Trim(), nowUtc)
            : new LicenseVerificationResult { IsValid = false, ErrorMessage = "No licence is registered on this machine." };
    }

    public bool HasAiEntitlement
    {
        get
        {
            var status = GetStoredLicenseStatus();
            return status.IsValid && status.Payload?.Edition == LicenseEdition.Ai;
        }
    }

    /// <summary>Stores the token only when it verifies; the result says why it did not.</summary>
    public LicenseVerificationResult RegisterToken(string token)
    {
        var result = Verify((token ?? string.Empty).Trim(), null);
        if (!result.IsValid) return result;

        var path = GetLicenseFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, token!.Trim());
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }

    public void ClearStoredToken()
    {
        var path = GetLicenseFilePath();
        if (File.Exists(path)) File.Delete(path);
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private LicenseVerificationResult Verify(string token, DateTimeOffset? nowUtc)
    {
        if (!File.Exists(PublicKeyFilePath))
            return new LicenseVerificationResult { IsValid = false, ErrorMessage = "The vendor's public key (Licensing/public-key.pem) is missing, so no licence can be verified." };

        return LicenseTokenUtility.Verify(token, File.ReadAllText(PublicKeyFilePath), CurrentMachineCode,
            nowUtc ?? trustedTimeProvider?.Invoke() ?? DateTimeOffset.UtcNow, LicenseEdition.Standard, LicenseRuntime.Windows);
    }

    private static string ComputeMachineCode()
    {
        string? machineId = null;
        try
        {
            machineId = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((machineId ?? string.Empty) + "|" + Environment.MachineName.ToUpperInvariant())));
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
