/*
 * Defines the exception that carries a licence validation state, plus the request and response
 * records that the licensing client serializes as JSON bodies.
 */
namespace ScreenRecorder.Licensing;

public sealed class LicensingException : Exception
{
    public LicensingException(
        string message,
        LicenseValidationState failure = LicenseValidationState.Unavailable) : base(message)
    {
        Failure = failure;
    }

    public LicenseValidationState Failure { get; }
}

public sealed record LicenseActivationRequest(
    string LicenseKey,
    string ProductId,
    string AppVersion,
    string InstallationId);

public sealed record TrialEnrollmentRequest(
    string ProductId,
    string AppVersion,
    string InstallationId,
    string? TrialCode);

public sealed record TrialEnrollmentResponse(
    string SignedLicenseToken,
    string? TrialCode,
    DateTimeOffset TrialExpiresAtUtc,
    int OfflineGraceHours);

public sealed record TokenRequest(
    string SignedLicenseToken)
{
    /// <summary>
    /// Every TokenRequest carries this version without the caller passing it. An object initializer
    /// or "with" can replace it.
    /// </summary>
    public string AppVersion { get; init; } = LicensingClientVersion.Current;
}
