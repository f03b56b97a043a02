/*
 * The licence server calls that LicensingService makes; LicensingBackendClient sends them over HTTPS.
 */
namespace ScreenRecorder.Licensing;

public interface ILicensingBackendClient
{
    Task<TrialEnrollmentResponse> EnrollTrialAsync(TrialEnrollmentRequest request, CancellationToken cancellationToken = default);

    Task<LicenseActivationResponse> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// RefreshCoreAsync passes the stored token and hands the reply's SignedLicenseToken to
    /// AcceptToken; a LicensingException whose Failure is not Unavailable is saved as the server
    /// decision, then rethrown.
    /// </summary>
    Task<LicenseActivationResponse> RefreshAsync(string signedLicenseToken, CancellationToken cancellationToken = default);

    Task DeactivateAsync(string signedLicenseToken, CancellationToken cancellationToken = default);
}
