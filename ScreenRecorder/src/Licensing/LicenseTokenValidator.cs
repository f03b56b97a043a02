/*
 * Checks a licence token made of three dot-separated base64url parts: header, claims and
 * signature. The header must name ES256 and the SR-LICENSE type. The signature over the first two
 * parts is then verified with an EC public key. Only after that are the claims checked for issuer,
 * product, active status and times, and turned into a ValidatedLicenseToken. Every rejection
 * surfaces as InvalidLicenseTokenException, either thrown directly with a specific message or
 * wrapping a parse, key or crypto error as a damaged token.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ScreenRecorder.Licensing;

public sealed record ValidatedLicenseToken(
    string LicenseType,
    string InstallationIdHash,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset RefreshAfterUtc,
    DateTimeOffset? LicenseExpiresAtUtc,
    LicenseEntitlements Entitlements);

public sealed class InvalidLicenseTokenException : Exception
{
    public LicenseValidationState Failure { get; } =
        LicenseValidationState.RecoveryRequired;

    public InvalidLicenseTokenException(
        string message,
        LicenseValidationState failure = LicenseValidationState.RecoveryRequired)
        : base(message)
    {
        Failure = failure;
    }

    /// <summary>
    /// This constructor never sets Failure, so wrapped errors keep the default RecoveryRequired.
    /// </summary>
    public InvalidLicenseTokenException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class LicenseTokenValidator
{
    public const string Issuer = "https://api.vendor.example";
    public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZafw6OngAuOVlLG6gMSz9fhV2T6Z
MPoPU0a4juN5oSv7IdCsT5pQiVaUVhLaNkz7GRuOlNv9R/RCpzGAESOhXQ==
-----END PUBLIC KEY-----
""";

    private readonly TimeProvider _clock;
    private readonly string _publicKeyPem;

    /// <summary>
    /// A null clock falls back to the system clock, and a null key falls back to the embedded
    /// PublicKeyPem.
    /// </summary>
    public LicenseTokenValidator(
        TimeProvider? clock = null,
        string? publicKeyPem = null)
    {
        _clock = clock ?? TimeProvider.System;
        _publicKeyPem = publicKeyPem ?? PublicKeyPem;
    }

    /// <summary>
    /// allowExpired skips only the two expiry checks (token exp and licenseExpiresAt). The
    /// issue-time, signature and claim checks still apply.
    /// </summary>
    public ValidatedLicenseToken Validate(
        string token,
        bool allowExpired = false)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidLicenseTokenException(
                    "Пустой токен лицензии.",
                    LicenseValidationState.RecoveryRequired);

            string[] parts = token.Split('.');

            if (parts.Length != 3)
                throw new InvalidLicenseTokenException(
                    "Неверный формат токена.",
                    LicenseValidationState.RecoveryRequired);

            // The header is read before the signature is checked. A missing alg or typ throws
            // KeyNotFoundException, which the catch below reports as a damaged token.
            using var headerDocument = JsonDocument.Parse(
                Decode(parts[0]));

            if (headerDocument.RootElement.GetProperty("alg").GetString() != "ES256" ||
                headerDocument.RootElement.GetProperty("typ").GetString() != "SR-LICENSE")
            {
                throw new InvalidLicenseTokenException(
                    "Неподдерживаемый тип токена.",
                    LicenseValidationState.RecoveryRequired);
            }

            using var key = ECDsa.Create();

            key.ImportFromPem(_publicKeyPem);

            // The signed bytes are the two encoded segments exactly as they appear in the token,
            // joined by a dot, not the decoded JSON.
            byte[] signingInput = Encoding.ASCII
                .GetBytes(parts[0] + "." + parts[1]);

            // The signature must be the fixed-length r‖s concatenation, not DER. Anything else
            // fails verification.
            bool isValid = key.VerifyData(
                signingInput,
                Decode(parts[2]),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            if (!isValid)
                throw new InvalidLicenseTokenException(
                    "Подпись лицензии недействительна.",
                    LicenseValidationState.RecoveryRequired);

            using var claimsDocument = JsonDocument.Parse(
                Decode(parts[1]));

            JsonElement claims = claimsDocument.RootElement;

            if (claims.GetProperty("iss").GetString() != Issuer ||
                claims.GetProperty("productId").GetString() != "screenrecorder")
            {
                throw new InvalidLicenseTokenException(
                    "Токен выпущен не для ScreenRecorder.",
                    LicenseValidationState.RecoveryRequired);
            }

            if (!string.Equals(
                claims.GetProperty("status").GetString(),
                "active",
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidLicenseTokenException(
                    "Лицензия не активна.",
                    LicenseValidationState.RecoveryRequired);
            }

            DateTimeOffset now = _clock.GetUtcNow();

            DateTimeOffset issuedAt = DateTimeOffset.FromUnixTimeSeconds(
                claims.GetProperty("iat").GetInt64());

            DateTimeOffset expiresAt = DateTimeOffset.FromUnixTimeSeconds(
                claims.GetProperty("exp").GetInt64());

            // Both time checks allow five minutes of clock skew. With exp at 10:00, the token
            // still passes at 10:05 and fails once now is later than that.
            if (issuedAt > now.AddMinutes(5))
            {
                throw new InvalidLicenseTokenException(
                    "Время выпуска токена некорректно.",
                    LicenseValidationState.RecoveryRequired);
            }

            if (!allowExpired && expiresAt.AddMinutes(5) < now)
            {
                throw new InvalidLicenseTokenException(
                    "Срок токена истёк.",
                    LicenseValidationState.RecoveryRequired);
            }

            DateTimeOffset? licenseExpiresAt = null;

            // A missing or JSON-null licenseExpiresAt means the licence has no end date. A value
            // that is not an ISO 8601 string throws and the token counts as damaged.
            if (claims.TryGetProperty(
                    "licenseExpiresAt",
                    out JsonElement licenseExpiresProperty) &&
                licenseExpiresProperty.ValueKind != JsonValueKind.Null)
            {
                licenseExpiresAt =
                    licenseExpiresProperty.GetDateTimeOffset();
            }

            if (!allowExpired &&
                licenseExpiresAt is not null &&
                licenseExpiresAt.Value.AddMinutes(5) < now)
            {
                throw new InvalidLicenseTokenException(
                    "Срок лицензии истёк.",
                    LicenseValidationState.RecoveryRequired);
            }

            // Names match case-sensitively, and unknown names and null entries are dropped. A
            // missing or non-array entitlements value ends in the damaged-token path.
            var entitlements = claims
                .GetProperty("entitlements")
                .EnumerateArray()
                .Select(x => x.GetString())
                .Where(x => x is not null)
                .ToHashSet(StringComparer.Ordinal);

            // A null licenseType becomes an empty string, while a null installationIdHash rejects
            // the token.
            string licenseType = claims.GetProperty("licenseType").GetString()
                ?? string.Empty;

            string installationHash = claims
                .GetProperty("installationIdHash")
                .GetString()
                ?? throw new InvalidLicenseTokenException(
                    "Нет идентификатора активации.",
                    LicenseValidationState.RecoveryRequired);

            // refreshAfter is never compared with the clock. An out-of-range Unix time throws
            // ArgumentOutOfRangeException, which is caught as an ArgumentException.
            return new ValidatedLicenseToken(
                LicenseType: licenseType,
                InstallationIdHash: installationHash,
                IssuedAtUtc: issuedAt,
                ExpiresAtUtc: expiresAt,
                RefreshAfterUtc: DateTimeOffset.FromUnixTimeSeconds(
                    claims.GetProperty("refreshAfter").GetInt64()),
                LicenseExpiresAtUtc: licenseExpiresAt,
                Entitlements: new LicenseEntitlements(
                    entitlements.Contains("screenshot_editor"),
                    entitlements.Contains("system_audio"),
                    entitlements.Contains("microphone"),
                    entitlements.Contains("camera")));
        }
        catch (InvalidLicenseTokenException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is FormatException or
                JsonException or
                CryptographicException or
                KeyNotFoundException or
                InvalidOperationException or
                ArgumentException)
        {
            // The original error is kept as InnerException.
            throw new InvalidLicenseTokenException(
                "Токен лицензии повреждён.",
                exception);
        }
    }

    /// <summary>
    /// Undoes base64url by mapping '-' and '_' back to '+' and '/' and padding to a multiple of
    /// four. A 6-character segment gets (4 - 2) % 4 = 2 '=' and an 8-character one gets none. A
    /// length of 4n+1 makes FromBase64String throw FormatException.
    /// </summary>
    private static byte[] Decode(string value)
    {
        string normalized = value
            .Replace('-', '+')
            .Replace('_', '/');

        normalized = normalized.PadRight(
            normalized.Length +
            ((4 - normalized.Length % 4) % 4),
            '=');

        return Convert.FromBase64String(normalized);
    }
}
