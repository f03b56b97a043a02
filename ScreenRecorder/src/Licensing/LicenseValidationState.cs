/*
 * The outcome of the last licence check, as the backend client maps server replies and the
 * validator and service judge local state.
 */
namespace ScreenRecorder.Licensing;

public enum LicenseValidationState
{
    NotChecked,
    Confirmed,
    Unavailable,
    Expired,
    Revoked,
    Disabled,
    Deactivated,
    AuthorizationError,
    RecoveryRequired,
    BindingConflict,
    LocalStateError
}
