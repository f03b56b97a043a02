/*
 * The refresh half of LicensingService, run under the operation semaphore by InitializeAsync and
 * RefreshAsync. A refreshed token goes through AcceptToken. A server decision (any failure but
 * Unavailable) is saved before the status is recomputed from the stored token; network errors and
 * Unavailable leave the state as it is. The error then reaches the caller.
 */
namespace ScreenRecorder.Licensing;

public sealed partial class LicensingService
{
    private async Task RefreshCoreAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_state.SignedLicenseToken)) return;
        try
        {
            var response = await _backend.RefreshAsync(_state.SignedLicenseToken!, cancellationToken);
            AcceptToken(response.SignedLicenseToken, _state.TrialCode);
        }
        catch (LicensingException ex) when (ex.Failure != LicenseValidationState.Unavailable)
        {
            var next = _state with { ServerDecision = ex.Failure };
            SaveState(next);
            _state = next;
            SetStatus(CachedStatus(), "server decision " + ex.Failure);
            throw;
        }
    }
}
