/*
 * Defines the licence modes, the feature set each licence grants and a status record that works
 * out remaining trial days and a localized label from its mode. Pro grants all four features and
 * FreeLite grants none.
 */
namespace ScreenRecorder.Licensing;

public enum LicenseMode
{
    FreeLite,
    Trial,
    Active,
    Grace,
    Expired,
    Revoked,
    Invalid,
    Disabled,
    Deactivated,
    VerificationRequired
}

public sealed record LicenseEntitlements(
    bool ScreenshotEditor,
    bool SystemAudio,
    bool Microphone,
    bool Camera)
{
    public static LicenseEntitlements Pro { get; } = new(true, true, true, true);

    public static LicenseEntitlements FreeLite { get; } =
        new(false, false, false, false);
}

public sealed record LicenseStatus(
    LicenseMode Mode,
    LicenseEntitlements Entitlements,
    DateTimeOffset? TrialEndsAtUtc,
    bool IsTrial,
    LicenseValidationState Validation = LicenseValidationState.NotChecked)
{
    /// <summary>
    /// Rounds the time left up to whole days and never goes below zero: 2.1 days left reads 3, an
    /// end date in the past reads 0, and a null end date also reads 0.
    /// </summary>
    public int TrialDaysRemaining =>
        TrialEndsAtUtc is null
            ? 0
            : Math.Max(
                0,
                (int)Math.Ceiling(
                    (TrialEndsAtUtc.Value - DateTimeOffset.UtcNow).TotalDays));

    /// <summary>
    /// Grace and VerificationRequired choose their label by IsTrial, so a trial in grace still
    /// shows its day count. Any mode without its own arm shows its enum name.
    /// </summary>
    public string DisplayName => Mode switch
    {
        LicenseMode.Trial => $"Pro Trial — осталось дней: {TrialDaysRemaining}",
        LicenseMode.FreeLite => "Free/Lite",
        LicenseMode.Active => "Pro",
        LicenseMode.Grace when IsTrial =>
            $"Pro Trial — осталось дней: {TrialDaysRemaining}",
        LicenseMode.Grace => "Pro — лицензия активирована",
        LicenseMode.Expired => "Лицензия истекла",
        LicenseMode.Revoked => "Лицензия отозвана",
        LicenseMode.Disabled => "Лицензия отключена сервером",
        LicenseMode.Deactivated => "Активация устройства отключена",
        LicenseMode.Invalid => "Лицензия не подтверждена сервером",
        LicenseMode.VerificationRequired when IsTrial =>
            "Trial — требуется проверка лицензии",
        LicenseMode.VerificationRequired => "Требуется проверка лицензии",
        _ => Mode.ToString()
    };
}
