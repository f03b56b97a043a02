/*
 * Keeps one user's license state in a DPAPI-encrypted JSON file and turns it into a LicenseStatus
 * that decides the entitlements. The constructor loads the file and the device identity, and
 * computes a status without any network call. The public operations (initialize, activate or start
 * a trial, refresh, deactivate) are serialized through one semaphore. Each calls the backend where
 * needed, checks that the returned token is bound to this installation, saves the state, and only
 * then updates the in-memory copy and raises StatusChanged. If the state file or the device
 * identity cannot be read, the service falls back to FreeLite, blocks trials or activation, and
 * leaves the original file in place.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using ScreenRecorder.Licensing;
using ScreenRecorder.Updates;

namespace ScreenRecorder.Licensing;

public sealed partial class LicensingService : IDisposable
{
    /// <summary>
    /// Sent as the product identifier in every trial enrollment and activation request.
    /// </summary>
    public const string ProductId = "screenrecorder";
    /// <summary>
    /// Extra DPAPI entropy; changing it makes existing state files fail to decrypt, which then
    /// shows as a load failure.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ScreenRecorder.TalsaZa.LicenseState.v2");
    /// <summary>
    /// Single slot, so only one operation at a time changes _state, the state file and _nextCheck.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    private readonly string _stateFilePath;
    private readonly ILicensingBackendClient _backend;
    private readonly LicenseTokenValidator _validator;
    /// <summary>
    /// True only when the constructor created the backend, so Dispose never disposes a client that
    /// the caller supplied.
    /// </summary>
    private readonly bool _ownsBackend;
    private readonly TimeProvider _clock;
    private LocalLicenseState _state;
    /// <summary>
    /// Set when an existing state file or the device identity cannot be read; it forces
    /// LocalStateError and blocks trials, and is cleared only when a new token is accepted.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Never cleared after construction; while set, every activation and trial request is refused
    /// before any network call.
    /// </summary>
    private bool _identityFailed;
    /// <summary>
    /// Starts at the default value, so the first InitializeAsync always performs a full check.
    /// </summary>
    private DateTimeOffset _nextCheck;

    public LicensingService(ILicensingBackendClient? backend = null, LicenseTokenValidator? validator = null,
        string? stateFilePath = null, TimeProvider? clock = null, Func<string?>? machineGuidProvider = null)
    {
        _clock = clock ?? TimeProvider.System;
        _backend = backend ?? new LicensingBackendClient();
        _ownsBackend = backend is null;
        _validator = validator ?? new LicenseTokenValidator(_clock);
        _stateFilePath = stateFilePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ScreenRecorder", "license-state.dat");
        // State is loaded first because its stored InstallationId is handed to
        // DeviceIdentifier.GetOrCreate together with a sidecar file next to the state file.
        _state = LoadState();
        try { _state.InstallationId = DeviceIdentifier.GetOrCreate(_stateFilePath + ".device-id", _state.InstallationId, machineGuidProvider); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Both flags are set so that activation stops instead of running under a different
            // device identity, and the status drops to LocalStateError.
            _loadFailed = true;
            _identityFailed = true;
            LicenseDiagnostics.Write("device identity unavailable; existing license file retained");
        }
        Status = CachedStatus();
    }

    public LicenseStatus Status { get; private set; }
    public event EventHandler? StatusChanged;

    public string InstallationId => _state.InstallationId;
    public string? TrialCode => _state.TrialCode;
    /// <summary>
    /// Issue time of the stored token, even if it has expired; null when there is no token or its
    /// signature or binding does not check out.
    /// </summary>
    public DateTimeOffset? LastConfirmedAt
    {
        get
        {
            try
            {
                return string.IsNullOrWhiteSpace(_state.SignedLicenseToken)
                    ? null : ValidateBound(_state.SignedLicenseToken!, allowExpired: true).IssuedAtUtc;
            }
            catch (InvalidLicenseTokenException) { return null; }
        }
    }
    /// <summary>
    /// True only on a clean first run: no read failure, no state file, no token and no trial code.
    /// </summary>
    public bool NeedsTrialEnrollment =>
        !_loadFailed && !File.Exists(_stateFilePath) && string.IsNullOrWhiteSpace(_state.SignedLicenseToken) &&
        string.IsNullOrWhiteSpace(_state.TrialCode);

    /// <summary>
    /// Throttled to one full check per five minutes. Inside that window the only change it makes is
    /// demoting a trial whose signed end time has passed.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            var now = _clock.GetUtcNow();
            if (now < _nextCheck)
            {
                // Example: the trial ends at 12:00, a call comes at 12:01 and _nextCheck is 12:03,
                // so the status becomes VerificationRequired with FreeLite and no network call.
                // The entitlements test stops repeated events on later calls.
                if (Status.IsTrial && Status.TrialEndsAtUtc <= now && Status.Entitlements != LicenseEntitlements.FreeLite)
                    SetStatus(Status with { Mode = LicenseMode.VerificationRequired, Entitlements = LicenseEntitlements.FreeLite },
                        "signed Trial deadline reached while waiting to retry");
                return;
            }
            // Set before any work, so a refresh that throws still waits five minutes before the
            // next attempt.
            _nextCheck = now.AddMinutes(5);
            SetStatus(CachedStatus(), "cached state");
            if (string.IsNullOrWhiteSpace(_state.SignedLicenseToken)) return;

            ValidatedLicenseToken token;
            // Expired tokens are allowed here so an expired but genuine token goes on to refresh
            // instead of being treated as broken.
            try { token = ValidateBound(_state.SignedLicenseToken!, allowExpired: true); }
            catch (InvalidLicenseTokenException)
            {
                // The file is left untouched; this status remains until a new token is accepted.
                SetStatus(new LicenseStatus(LicenseMode.VerificationRequired, LicenseEntitlements.FreeLite, null, false,
                    LicenseValidationState.LocalStateError), "local signature or binding invalid; file retained");
                return;
            }
            // The network is skipped while the token is not yet due for refresh, has not expired,
            // and no server decision is stored.
            if (token.RefreshAfterUtc > now && token.ExpiresAtUtc > now && _state.ServerDecision is null)
            {
                _nextCheck = NextTokenCheck(token);
                return;
            }
            await RefreshCoreAsync(cancellationToken);
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Without a code, the empty key skips the format check and a null trial code is sent. A
    /// supplied code goes through the same format check as ActivateAsync.
    /// </summary>
    public Task StartTrialAsync(string? trialCode = null, CancellationToken cancellationToken = default) =>
        ActivateAsync(trialCode ?? "", cancellationToken, string.IsNullOrWhiteSpace(trialCode));

    public Task ActivateAsync(string key, CancellationToken cancellationToken = default) => ActivateAsync(key, cancellationToken, false);

    private async Task ActivateAsync(string key, CancellationToken cancellationToken, bool startTrial)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            // Checked first, so no request leaves the device without its persistent identity.
            if (_identityFailed) throw new LicensingException("Не удалось прочитать постоянный идентификатор устройства. Активация остановлена, чтобы не создать другое устройство.", LicenseValidationState.LocalStateError);
            var normalized = key.Trim();
            if (!startTrial)
            {
                if (normalized.Length == 0)
                    throw new LicensingException("Введите лицензионный ключ или Trial-код.", LicenseValidationState.Unavailable);
                // Accepted keys are at most 80 characters, start with the prefix, and after the
                // prefix consist of non-empty ASCII letter-or-digit groups split on '-'.
                // "SR-TRIAL-AB12-CD34" passes and "SR-AB--CD" fails on its empty group. A bare
                // "SR-TRIAL" would pass under the "SR-" prefix, so it is excluded explicitly.
                var prefix = normalized.StartsWith("SR-TRIAL-", StringComparison.OrdinalIgnoreCase) ? "SR-TRIAL-" : "SR-";
                var formatAccepted = normalized.Length <= 80 && normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && !normalized.Equals("SR-TRIAL", StringComparison.OrdinalIgnoreCase)
                    && !normalized[prefix.Length..].Split('-').Any(group => group.Length == 0 || !group.All(char.IsAsciiLetterOrDigit));
                if (!formatAccepted)
                    throw new LicensingException("Некорректный формат. Введите ключ SR-… или Trial-код SR-TRIAL-… без пробелов внутри кода.", LicenseValidationState.Unavailable);
            }
            if (startTrial || normalized.StartsWith("SR-TRIAL-", StringComparison.OrdinalIgnoreCase))
            {
                // HasFullLicense counts an unverifiable stored token as full, so a trial never
                // overwrites a license it cannot read.
                if (_loadFailed || HasFullLicense()) throw new LicensingException("Сохранена полная лицензия или требуется восстановление её данных. Trial не заменит её.", LicenseValidationState.Unavailable);
                var trial = await _backend.EnrollTrialAsync(new TrialEnrollmentRequest(ProductId, GetAppVersion(), InstallationId,
                    normalized.Length == 0 ? null : normalized), cancellationToken);
                // If the server returns no trial code, the one already stored is kept.
                AcceptToken(trial.SignedLicenseToken, trial.TrialCode ?? _state.TrialCode);
                return;
            }
            var response = await _backend.ActivateAsync(new LicenseActivationRequest(normalized, ProductId, GetAppVersion(), InstallationId), cancellationToken);
            AcceptToken(response.SignedLicenseToken, trialCode: null);
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Unlike InitializeAsync, this ignores _nextCheck and always calls the refresh.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try { await RefreshCoreAsync(cancellationToken); }
        finally { _operation.Release(); }
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            // The backend is called first, so if it throws, local state stays as it was.
            // InstallationId is kept, and only the token, binding hash, trial code and server
            // decision are cleared.
            if (!string.IsNullOrWhiteSpace(_state.SignedLicenseToken)) await _backend.DeactivateAsync(_state.SignedLicenseToken, cancellationToken);
            var next = _state with { SignedLicenseToken = null, InstallationIdHash = null, TrialCode = null, ServerDecision = null };
            // The state is saved before _state is assigned, so a failed write leaves memory
            // matching the disk; AcceptToken follows the same order.
            SaveState(next);
            _state = next;
            // With no token and no trial code this gives FreeLite mode and entitlements, unless
            // _loadFailed is still set.
            SetStatus(CachedStatus(), "explicit user deactivation");
        }
        finally { _operation.Release(); }
    }

    private void AcceptToken(string text, string? trialCode)
    {
        // Full validation with expired tokens rejected, and the binding is checked against the
        // hash stored before this token.
        var token = ValidateBound(text);
        // Second guard, in case the backend returns a trial token for a full-key activation.
        if (HasFullLicense() && token.LicenseType == "trial")
            throw new InvalidLicenseTokenException("Trial не может заменить сохранённую полную лицензию.", LicenseValidationState.RecoveryRequired);
        var next = _state with
        {
            SignedLicenseToken = text,
            InstallationIdHash = token.InstallationIdHash,
            TrialCode = token.LicenseType == "trial" ? trialCode : null,
            ServerDecision = null
        };
        SaveState(next);
        _state = next;
        // Cleared because a readable state file was just written; _identityFailed is not touched.
        _loadFailed = false;
        _nextCheck = NextTokenCheck(token);
        SetStatus(StatusFor(token, LicenseValidationState.Confirmed), "server confirmed signed license");
    }

    /// <summary>
    /// A stored token that fails validation counts as a full license.
    /// </summary>
    private bool HasFullLicense()
    {
        if (string.IsNullOrWhiteSpace(_state.SignedLicenseToken)) return false;
        try { return ValidateBound(_state.SignedLicenseToken!, allowExpired: true).LicenseType != "trial"; }
        catch (InvalidLicenseTokenException) { return true; }
    }

    /// <summary>
    /// Earliest of the refresh time (or five minutes from now if that time has passed) and, for
    /// trials, the license end. Example: at 10:00, with RefreshAfter 09:00 and the trial ending at
    /// 10:02, the candidates are 10:05 and 10:02, so 10:02 is chosen.
    /// </summary>
    private DateTimeOffset NextTokenCheck(ValidatedLicenseToken token) =>
        new[] { token.RefreshAfterUtc > _clock.GetUtcNow() ? token.RefreshAfterUtc : _clock.GetUtcNow().AddMinutes(5),
            token.LicenseType == "trial" ? token.LicenseExpiresAtUtc : null }
        .Where(v => v.HasValue).Select(v => v!.Value).OrderBy(v => v).First();

    /// <summary>
    /// Binding is enforced only once a hash is stored, so the first token accepted after a clean
    /// state or deactivation sets the binding. Callers catch InvalidLicenseTokenException for both
    /// validator and binding failures.
    /// </summary>
    private ValidatedLicenseToken ValidateBound(string text, bool allowExpired = false)
    {
        var token = _validator.Validate(text, allowExpired);
        var bound = _state.InstallationIdHash;
        if (bound is { Length: > 0 } && bound != token.InstallationIdHash)
            throw new InvalidLicenseTokenException("Токен относится к другой установке.", LicenseValidationState.BindingConflict);
        return token;
    }

    /// <summary>
    /// Order of precedence: load failure, then no token (a stored trial code gives
    /// VerificationRequired flagged as trial), then the validated token.
    /// </summary>
    private LicenseStatus CachedStatus()
    {
        if (_loadFailed) return new LicenseStatus(LicenseMode.VerificationRequired, LicenseEntitlements.FreeLite, null, false,
            LicenseValidationState.LocalStateError);
        if (string.IsNullOrWhiteSpace(_state.SignedLicenseToken))
        {
            return new LicenseStatus(string.IsNullOrWhiteSpace(_state.TrialCode) ? LicenseMode.FreeLite : LicenseMode.VerificationRequired,
                LicenseEntitlements.FreeLite, null, !string.IsNullOrWhiteSpace(_state.TrialCode), LicenseValidationState.NotChecked);
        }
        try
        {
            var token = ValidateBound(_state.SignedLicenseToken, allowExpired: true);
            // A stored server decision overrides the local judgement of whether the token has
            // expired.
            return StatusFor(token, _state.ServerDecision ?? (token.ExpiresAtUtc <= _clock.GetUtcNow()
                ? LicenseValidationState.Expired : LicenseValidationState.NotChecked));
        }
        catch (InvalidLicenseTokenException)
        {
            return new LicenseStatus(LicenseMode.VerificationRequired, LicenseEntitlements.FreeLite, null, false,
                LicenseValidationState.LocalStateError);
        }
    }

    private LicenseStatus StatusFor(ValidatedLicenseToken token, LicenseValidationState validation)
    {
        var trial = token.LicenseType == "trial";
        var now = _clock.GetUtcNow();
        // Revoked, Disabled, RecoveryRequired and BindingConflict all reduce entitlements to
        // FreeLite; the last two map to Deactivated.
        if (validation is LicenseValidationState.Revoked or LicenseValidationState.Disabled or
            LicenseValidationState.RecoveryRequired or LicenseValidationState.BindingConflict)
        {
            var mode = validation switch { LicenseValidationState.Expired => LicenseMode.Expired, LicenseValidationState.Revoked => LicenseMode.Revoked,
                LicenseValidationState.Disabled => LicenseMode.Disabled, _ => LicenseMode.Deactivated };
            return new LicenseStatus(mode, LicenseEntitlements.FreeLite, token.LicenseExpiresAtUtc, trial, validation);
        }
        // A trial with no end time or an end time already passed loses its entitlements.
        if (trial && (token.LicenseExpiresAtUtc is not { } trialEnd || trialEnd <= now))
            return new LicenseStatus(LicenseMode.VerificationRequired, LicenseEntitlements.FreeLite, token.LicenseExpiresAtUtc, true, validation);
        // Once RefreshAfterUtc has passed, the mode is Grace for trials and full licenses
        // alike, and the token's entitlements are kept.
        return new LicenseStatus(token.RefreshAfterUtc <= now ? LicenseMode.Grace : trial ? LicenseMode.Trial : LicenseMode.Active,
            token.Entitlements, token.LicenseExpiresAtUtc, trial, validation);
    }

    /// <summary>
    /// Logs a short hash of the installation id rather than the id itself. The event fires even if
    /// nothing changed, and handlers run synchronously while _operation is held.
    /// </summary>
    private void SetStatus(LicenseStatus status, string reason)
    {
        LicenseDiagnostics.Write("license transition", new { before = Status.Mode.ToString(), after = status.Mode.ToString(),
            validation = status.Validation.ToString(), device = DeviceFingerprint, reason });
        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A missing file is not a failure: it yields a fresh state with a new Guid.
    /// </summary>
    private LocalLicenseState LoadState()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(_stateFilePath), Entropy, DataProtectionScope.CurrentUser);
                using var document = JsonDocument.Parse(plain);
                // A non-blank InstallationId is required explicitly, because deserializing without
                // one would silently keep the initializer's new Guid and so change the device.
                if (!document.RootElement.TryGetProperty("InstallationId", out var id) || id.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(id.GetString())) throw new JsonException();
                return JsonSerializer.Deserialize<LocalLicenseState>(plain) ?? throw new JsonException();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidOperationException)
        {
            // The unreadable file is left on disk and a fresh in-memory state is returned.
            _loadFailed = true;
            LicenseDiagnostics.Write("local license state unreadable; original retained");
        }
        return new LocalLicenseState();
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and flushes it to disk. It then replaces the
    /// existing file, keeping a .bak copy, or moves the file into place on the first save. The
    /// finally block removes the temporary file if the replace or move failed; exceptions still
    /// reach the caller.
    /// </summary>
    private void SaveState(LocalLicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        var temporary = _stateFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                stream.Flush(flushToDisk: true);
            }
            if (File.Exists(_stateFilePath)) File.Replace(temporary, _stateFilePath, _stateFilePath + ".bak");
            else File.Move(temporary, _stateFilePath);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// The first 16 hex characters of the SHA-256 of the installation id, used only in diagnostics.
    /// </summary>
    private string DeviceFingerprint =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(InstallationId))).Substring(0, 16);

    private static string GetAppVersion() => LicensingClientVersion.Current;

    public void Dispose()
    {
        if (_ownsBackend) (_backend as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Serialized as JSON; InstallationId alone has a setter so the constructor can replace it with
    /// the device identifier.
    /// </summary>
    private sealed record LocalLicenseState
    {
        public string InstallationId { get; set; } = Guid.NewGuid().ToString("N");
        public string? SignedLicenseToken { get; init; }
        public string? InstallationIdHash { get; init; }
        public string? TrialCode { get; init; }
        /// <summary>
        /// When non-null, forces a network check in InitializeAsync and overrides the local expiry
        /// judgement in CachedStatus.
        /// </summary>
        public LicenseValidationState? ServerDecision { get; init; }
    }
}
