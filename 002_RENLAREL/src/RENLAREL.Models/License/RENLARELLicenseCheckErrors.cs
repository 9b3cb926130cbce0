namespace RENLAREL.Models.License;

/// <summary>
/// Why a licence check failed.
/// </summary>
public enum RENLARELLicenseCheckErrors
{
    LicenseFileMissing,
    LicenseInvalid,
    LicenseExpired,
    DatabaseNotLicensed
}
