/*
 * Decides whether the container may serve licensed API calls. It reads the enforcement mode,
 * machine code, license file and public key from configuration, then verifies the signed token
 * against them. Evaluate rereads both files on every call and returns a State of development,
 * optional-unlicensed, invalid or active. In optional mode a failure still reports IsAllowed true,
 * so only the other modes block callers.
 */
using DataSourceExplorer.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DataSourceExplorer.Server.Services;

public sealed record ContainerLicenseStatus(bool IsAllowed, string State, string Message, LicensePayload? Payload = null);

public sealed class ContainerLicenseService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<ContainerLicenseService> _logger;

    public ContainerLicenseService(IConfiguration configuration, ILogger<ContainerLicenseService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public ContainerLicenseStatus Evaluate()
    {
        // Container images may start before a customer mounts a DSE license.
        // Required mode remains the default and fails closed for licensed executions.
        // Optional mode allows the container host to operate in explicitly unlicensed mode.
        var enforcement = (_configuration["DSE_LICENSE_ENFORCEMENT"] ?? "required").Trim().ToLowerInvariant();
        // Shared failure path: optional mode allows the call but marks it optional-unlicensed,
        // while any other mode, including unrecognised values, returns invalid and not allowed.
        ContainerLicenseStatus invalid(string message)
        {
            var optional = enforcement == "optional";
            return new ContainerLicenseStatus(optional, optional ? "optional-unlicensed" : "invalid", message);
        }
        if (enforcement is "off" or "disabled" or "development")
            return new ContainerLicenseStatus(true, "development", "Container license enforcement is disabled for development.");
        // Lookup order is the environment-style key, then the DseServer section key, then the
        // default mount path.
        var licenseFile = _configuration["DSE_LICENSE_FILE"] ?? _configuration["DseServer:LicenseFile"] ?? "/var/lib/dse/license/license.key";
        var publicKeyFile = _configuration["DSE_PUBLIC_KEY_FILE"] ?? Path.Combine(AppContext.BaseDirectory, "Licensing", "public-key.pem");
        var machineCode = (_configuration["DSE_MACHINE_CODE"] ?? string.Empty).Trim();
        // Checks run in a fixed order of machine code, license file, then public key, and the
        // first missing item decides the message.
        if (string.IsNullOrWhiteSpace(machineCode))
            return invalid("The host DSE machine code was not supplied to the container.");
        if (!File.Exists(licenseFile))
            return invalid("The DSE license file is not mounted in the container.");
        if (!File.Exists(publicKeyFile))
            return invalid("The DSE public verification key is missing from the container image.");
        try
        {
            var token = File.ReadAllText(licenseFile).Trim();
            var publicKey = File.ReadAllText(publicKeyFile);
            // Only the value ai, in any casing, selects the Ai edition; anything else is verified
            // as Standard.
            var edition = (_configuration["DSE_PRODUCT_EDITION"] ?? "standard").Trim().Equals("ai", StringComparison.OrdinalIgnoreCase)
                ? LicenseEdition.Ai : LicenseEdition.Standard;
            var result = LicenseTokenUtility.Verify(token, publicKey, machineCode, DateTimeOffset.UtcNow, edition, LicenseRuntime.Container);
            if (!result.IsValid) return invalid(result.ErrorMessage);
            return new ContainerLicenseStatus(true, "active", "DSE license verified.", result.Payload);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the caller gets a generic message, so
            // exception text does not reach the status.
            _logger.LogWarning("DSE container license validation failed with {ErrorType}.", ex.GetType().Name);
            return invalid("DSE container license validation failed.");
        }
    }
}
