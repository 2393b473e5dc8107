namespace TorriBex.Services;

/// <summary>
/// Outcome of ActivationManager.ValidateCurrentLicense; the start and the licence screens branch on it.
/// </summary>
public enum LicenseStatus
{
    Valid,
    Expired,
    ClockTampered,
    LicensingSecurity,
    MissingLicense,
    InvalidSignature,
    MachineMismatch,
    InvalidLicense
}
