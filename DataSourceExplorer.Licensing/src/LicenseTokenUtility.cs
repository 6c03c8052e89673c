/*
 * Issues and verifies signed license tokens shaped DSE1.payload.signature, where payload is the
 * Base64Url of compact camelCase JSON and signature is an RSA SHA-256 PKCS#1 signature over those
 * exact bytes. Issue needs a private key PEM and lets key and signing errors throw. Verify needs
 * the public key and reports malformed tokens as an invalid result with a message. It checks the
 * signature before parsing, then normalizes edition, runtime and expiry on the payload it returns,
 * which FormatLicenseSummary and LicenseRuntimePolicy later read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DataSourceExplorer.Licensing;

public static class LicenseTokenUtility
{
    /// <summary>
    /// This is the highest payload schema Verify accepts; versions below 2 fall back to the
    /// Standard edition and versions below 3 to the Windows runtime.
    /// </summary>
    public const int CurrentPayloadVersion = 3;
    /// <summary>
    /// Upper bound, in days after IssuedUtc, on a temporary license's effective expiry.
    /// </summary>
    public const int TemporaryLicenseDays = 14;

    private const string TokenPrefix = "DSE1";
    /// <summary>
    /// Shared by Issue and Verify, so names written in camelCase are read back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Issue(LicensePayload payload, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        // The signature covers these exact UTF-8 bytes, so re-encoding the JSON in any way would
        // make verification fail.
        var payloadJson = JsonSerializer.Serialize(payload, SerializerOptions);
        var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

        using var rsa = RSA.Create();
        // Errors from importing the key or from signing propagate to the caller.
        rsa.ImportFromPem(privateKeyPem);
        var signatureBytes = rsa.SignData(
            payloadBytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        return string.Join(
            ".",
            TokenPrefix,
            Base64UrlEncode(payloadBytes),
            Base64UrlEncode(signatureBytes));
    }

    public static LicenseVerificationResult Verify(
        string token,
        string publicKeyPem,
        string? expectedMachineCode = null,
        DateTimeOffset? nowUtc = null,
        LicenseEdition requiredEdition = LicenseEdition.Standard,
        LicenseRuntime requiredRuntime = LicenseRuntime.Windows)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Invalid("授权码为空。", null);
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return Invalid("公钥为空。", null);
        }

        // Split stops at three parts, so any extra dots stay inside the signature part and then
        // fail Base64 decoding. Fewer than three non-empty parts, or a prefix other than DSE1, is
        // rejected.
        var parts = token.Trim().Split('.', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !string.Equals(parts[0], TokenPrefix, StringComparison.Ordinal))
        {
            return Invalid("授权码格式无效。", null);
        }

        byte[] payloadBytes;
        byte[] signatureBytes;

        try
        {
            payloadBytes = Base64UrlDecode(parts[1]);
            signatureBytes = Base64UrlDecode(parts[2]);
        }
        catch (Exception)
        {
            return Invalid("授权码编码无效。", null);
        }

        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(publicKeyPem);
        }
        catch (Exception ex)
        {
            return Invalid("公钥导入失败：" + ex.Message, null);
        }

        // The signature is checked over the raw payload bytes before any JSON parsing, so an
        // altered payload is never deserialized.
        var isValidSignature = rsa.VerifyData(
            payloadBytes,
            signatureBytes,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        if (!isValidSignature)
        {
            return Invalid("授权签名校验失败。", null);
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, SerializerOptions);
        }
        catch (Exception)
        {
            return Invalid("授权载荷解析失败。", null);
        }

        if (payload == null)
        {
            return Invalid("授权载荷为空。", null);
        }

        if (payload.Version < 1 || payload.Version > CurrentPayloadVersion)
        {
            return Invalid("不支持的授权版本。", null);
        }

        if (!string.Equals(payload.Product, ProductConstants.ProductName, StringComparison.Ordinal))
        {
            return Invalid("授权产品不匹配。", null);
        }

        if (string.IsNullOrWhiteSpace(payload.MachineCode))
        {
            return Invalid("授权载荷缺少机器码。", null);
        }

        // Machine matching ignores case and is skipped when no expected code is given, but the
        // payload must still carry a machine code.
        if (!string.IsNullOrWhiteSpace(expectedMachineCode)
            && !string.Equals(payload.MachineCode, expectedMachineCode, StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("授权机器码与当前机器不匹配。当前机器码：" + expectedMachineCode, null);
        }

        // For version 1 the edition field is ignored and Standard is assumed. The normalized value
        // is then written back to the payload.
        var licenseEdition = payload.Version >= 2
            ? payload.Edition
            : LicenseEdition.Standard;
        if (licenseEdition is not (LicenseEdition.Standard or LicenseEdition.Ai))
        {
            return Invalid("不支持的授权版本类型。", null);
        }

        payload.Edition = licenseEdition;
        if (requiredEdition == LicenseEdition.Ai && licenseEdition != LicenseEdition.Ai)
        {
            // Edition, runtime, clock and final-expiry failures pass the payload back so callers
            // can show its details. Token-format and expiry-field failures pass null.
            return Invalid("当前版本需要 AI 版授权。", payload);
        }

        // Payloads below version 3 are treated as Windows-only, whatever the runtime field holds.
        var licenseRuntime = payload.Version >= 3
            ? payload.Runtime
            : LicenseRuntime.Windows;
        if (licenseRuntime is not (LicenseRuntime.Windows or LicenseRuntime.Container or LicenseRuntime.Both))
        {
            return Invalid("不支持的授权运行形态。", payload);
        }

        payload.Runtime = licenseRuntime;
        if (!LicenseRuntimeCompatibility(licenseRuntime, requiredRuntime))
        {
            var requiredText = requiredRuntime == LicenseRuntime.Container ? "Docker 容器版" : "Windows 版";
            return Invalid("当前运行形态需要" + requiredText + "授权。", payload);
        }

        if (payload.IssuedUtc == default)
        {
            return Invalid("授权载荷缺少签发时间。", null);
        }

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // IssuedUtc may be up to five minutes ahead of now; anything later is reported as a clock
        // problem.
        if (now + TimeSpan.FromMinutes(5) < payload.IssuedUtc)
        {
            return Invalid("系统时间异常，授权签发时间晚于当前时间。", payload);
        }

        DateTimeOffset expiresUtc;
        if (payload.Kind == LicenseKind.Temporary)
        {
            if (payload.ExpiresUtc == null)
            {
                return Invalid("临时授权缺少到期时间。", null);
            }

            // The effective expiry is the earlier of the stated expiry and IssuedUtc plus 14 days.
            // Issued at T with ExpiresUtc T+30d gives T+14d; with T+3d it gives T+3d.
            var maxExpiresUtc = payload.IssuedUtc.AddDays(TemporaryLicenseDays);
            expiresUtc = payload.ExpiresUtc <= maxExpiresUtc
                ? payload.ExpiresUtc.Value
                : maxExpiresUtc;

            if (expiresUtc <= payload.IssuedUtc)
            {
                return Invalid("临时授权到期时间无效。", null);
            }
        }
        else if (payload.Kind == LicenseKind.Permanent)
        {
            // Maintenance expiry is capped at one year after issue. Version 1 payloads without an
            // expiry default to that cap; later versions must state one.
            var maxExpiresUtc = payload.IssuedUtc.AddYears(1);

            if (payload.Version >= 2 && payload.ExpiresUtc == null)
            {
                return Invalid("永久授权缺少维护服务到期时间。", null);
            }

            expiresUtc = payload.ExpiresUtc ?? maxExpiresUtc;

            if (expiresUtc > maxExpiresUtc)
            {
                expiresUtc = maxExpiresUtc;
            }

            if (expiresUtc <= payload.IssuedUtc)
            {
                return Invalid("永久授权到期时间无效。", null);
            }
        }
        else
        {
            return Invalid("授权类型无效。", null);
        }

        // Writes back the clamped expiry so callers and LicenseRuntimePolicy see the effective
        // date rather than the stated one.
        payload.ExpiresUtc = expiresUtc;

        // An expiry equal to now already counts as expired, and the message shows that date in
        // local time.
        if (expiresUtc <= now)
        {
            var expiredText = payload.Kind == LicenseKind.Temporary ? "试用授权" : "维护服务";
            return Invalid(
                $"{expiredText}已于 {expiresUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss} 到期。",
                payload);
        }

        return new LicenseVerificationResult
        {
            IsValid = true,
            Payload = payload,
            ErrorMessage = string.Empty
        };
    }

    /// <summary>
    /// Builds a one-line display string. Non-AI editions are labelled as basic, and runtimes other
    /// than Container and Both are labelled as Windows.
    /// </summary>
    public static string FormatLicenseSummary(LicensePayload payload, DateTimeOffset? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        var editionLabel = payload.Edition == LicenseEdition.Ai ? "AI 版" : "基础版";
        var runtimeLabel = payload.Runtime switch
        {
            LicenseRuntime.Container => "容器",
            LicenseRuntime.Both => "Windows+容器",
            _ => "Windows"
        };
        // A missing expiry falls back to one year after issue for permanent licenses, and to now
        // otherwise, which then shows zero days left.
        var expiresUtc = payload.ExpiresUtc
            ?? (payload.Kind == LicenseKind.Permanent
                ? payload.IssuedUtc.AddYears(1)
                : now);

        if (payload.Kind == LicenseKind.Permanent)
        {
            return $"{editionLabel} · {runtimeLabel} 永久授权 · {payload.CustomerName} · 维护服务到 {expiresUtc.LocalDateTime:yyyy-MM-dd}";
        }

        // Days are rounded up and floored at zero: 1.2 days left shows 2, and an expired license
        // shows 0.
        var remainingDays = Math.Max(0, (int)Math.Ceiling((expiresUtc - now).TotalDays));
        return $"{editionLabel} · {runtimeLabel} 临时授权 · {payload.CustomerName} · 剩余 {remainingDays} 天";
    }

    /// <summary>
    /// A required runtime at the enum's zero value accepts any license, and a Both license
    /// satisfies a Windows or Container requirement. Otherwise the runtimes must match exactly, so
    /// a Windows license fails a Container requirement.
    /// </summary>
    private static bool LicenseRuntimeCompatibility(LicenseRuntime licenseRuntime, LicenseRuntime requiredRuntime)
    {
        if (requiredRuntime == default)
        {
            return true;
        }

        if (licenseRuntime == LicenseRuntime.Both)
        {
            return requiredRuntime is LicenseRuntime.Windows or LicenseRuntime.Container;
        }

        return licenseRuntime == requiredRuntime;
    }

    private static LicenseVerificationResult Invalid(string errorMessage, LicensePayload? payload = null)
    {
        return new LicenseVerificationResult
        {
            IsValid = false,
            ErrorMessage = errorMessage,
            Payload = payload
        };
    }

    /// <summary>
    /// Encodes as standard Base64, strips the padding and swaps + and / for - and _, so no part
    /// contains a dot.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var base64 = input.Replace('-', '+').Replace('_', '/');
        // Restores the padding from the length mod 4. A remainder of 1 cannot come from valid
        // Base64, so it is left for FromBase64String to reject, which Verify reports as bad
        // encoding.
        switch (base64.Length % 4)
        {
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }

        return Convert.FromBase64String(base64);
    }
}
