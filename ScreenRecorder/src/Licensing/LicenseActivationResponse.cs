/*
 * Holds the backend's reply to a license activation: a signed token and an optional status.
 */
namespace ScreenRecorder.Licensing;

public sealed record LicenseActivationResponse(string SignedLicenseToken, string? Status = null);
